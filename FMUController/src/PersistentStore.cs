using FMUDataModel;
using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace FMUController
{
    /// <summary>
    /// Keeps one [Serializable] object in a binary file under the user's application data folder,
    /// in the Obrefen folder that holds the log too.
    /// </summary>
    public class PersistentStore<T> : IPersistentStore<T> where T : class
    {
        public string FileName { get; set; }

        private string FilePath
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Obrefen", FileName); }
        }

        /// <summary>
        /// Null when there is no file or it can't be read.
        /// </summary>
        public T Read()
        {
            if (!File.Exists(FilePath))
            {
                return null;
            }
            try
            {
                using (FileStream stream = File.OpenRead(FilePath))
                {
                    return new BinaryFormatter().Deserialize(stream) as T;
                }
            }
            catch (Exception ex)
            {
                Logger.Log(ex);
                return null;
            }
        }

        public void Write(T data)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            using (FileStream stream = File.Create(FilePath))
            {
                new BinaryFormatter().Serialize(stream, data);
            }
        }
    }
}
