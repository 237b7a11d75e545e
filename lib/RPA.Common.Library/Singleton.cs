using System;

namespace RPA.Common.Library.Objects
{
    /// <summary>
    /// One instance per type, made on first use.
    /// </summary>
    /// <typeparam name="T">The type whose single instance is kept.</typeparam>
    public class Singleton<T> where T : class, new()
    {
        private static readonly Lazy<T> instance = new Lazy<T>(() => new T());

        /// <summary>
        /// The single instance of T.
        /// </summary>
        public static T Instance => instance.Value;
    }
}
