using System.Configuration;

namespace RuleEditor.Config
{
    /// <summary>
    /// One preconfigured repository: a display name, the kind of repository and its connection.
    /// </summary>
    public class RepositoryElement : ConfigurationElement
    {
        /// <summary>
        /// The name is the collection key and the header of the repository's menu item.
        /// </summary>
        [ConfigurationProperty("name", DefaultValue = "", IsRequired = true, IsKey = true)]
        public string Name
        {
            get { return (string)this["name"]; }
            set { this["name"] = value; }
        }

        /// <summary>
        /// "Zipfile", "Filesystem", or a type name whose class takes the connection string in its
        /// constructor.
        /// </summary>
        [ConfigurationProperty("type", DefaultValue = "", IsRequired = true)]
        public string Type
        {
            get { return (string)this["type"]; }
            set { this["type"] = value; }
        }

        /// <summary>
        /// Handed to the repository's constructor, such as a folder or a zip file path.
        /// </summary>
        [ConfigurationProperty("connection", DefaultValue = "", IsRequired = true)]
        public string Connection
        {
            get { return (string)this["connection"]; }
            set { this["connection"] = value; }
        }
    }
}
