// Stand-in for the database behind the entity repositories: each entity is one XML file at
// <DataFolder>/<type name>/<Id>.xml, the folder taken from the setting DataFolder.
using System;
using System.Configuration;
using System.IO;
using System.Xml.Serialization;

namespace Fenlalio.CommonLibrary.Entities
{
    public class Repository<T> where T : class
    {
        private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(T));
        private readonly Func<T, long> getId;

        public Repository(Func<T, long> getId)
        {
            this.getId = getId;
        }

        public T GetById(long id)
        {
            string path = PathOf(id);
            if (!File.Exists(path))
            {
                return null;
            }
            using (var stream = File.OpenRead(path))
            {
                return (T)Serializer.Deserialize(stream);
            }
        }

        public void Save(T entity)
        {
            string path = PathOf(getId(entity));
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (var stream = File.Create(path))
            {
                Serializer.Serialize(stream, entity);
            }
        }

        private static string PathOf(long id)
        {
            return Path.Combine(ConfigurationManager.AppSettings["DataFolder"], typeof(T).Name, id + ".xml");
        }
    }
}
