using System.IO;
using Plugin.Sdk.Extensions;

namespace Plugin.Sdk.Services
{
    /// <summary>
    /// Settings of type T read from a JSON file.
    /// </summary>
    public class BaseConfigurationService<T>
    {
        private readonly string _path;

        public BaseConfigurationService(string path)
        {
            _path = path;
        }

        /// <summary>
        /// Reads the file on each call, so a changed file takes effect at once.
        /// </summary>
        public T Get()
        {
            return File.ReadAllText(_path).GetObjectFromJson<T>();
        }
    }
}
