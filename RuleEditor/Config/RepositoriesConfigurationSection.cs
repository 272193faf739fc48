/*
 * Reads the "ruleEditor/repositories" section of the application configuration. GetSection casts
 * whatever ConfigurationManager returns for that path. Repositories exposes the unnamed default
 * collection of "repository" elements, keyed by Name. Default is an optional name string that is
 * empty when the attribute is absent. Name lookups in the collection ignore case.
 */
using System.Configuration;

namespace RuleEditor.Config
{
    public class RepositoriesConfigurationSection : ConfigurationSection
    {
        const string ConfigPath = "ruleEditor/repositories";

        public static RepositoriesConfigurationSection GetSection()
        {
            // ConfigurationManager returns null when no section is declared at this path, so
            // callers can receive null here.
            return (RepositoriesConfigurationSection)ConfigurationManager.GetSection(ConfigPath);
        }

        [ConfigurationProperty("", IsDefaultCollection = true)]
        public RepositoryCollection Repositories
        {
            get
            {
                return (RepositoryCollection)base[""];
            }
        }

        [ConfigurationProperty("default", IsRequired = false, DefaultValue = "")]
        public string Default
        {
            get
            {
                return (string)base["default"];
            }
        }
    }

    public class RepositoryCollection : ConfigurationElementCollection
    {
        public RepositoryElement this[string name]
        {
            get
            {
                // An unknown name gives null rather than an exception. IndexOf runs twice, and
                // each run is a linear scan.
                if (IndexOf(name) < 0)
                {
                    return null;
                }

                return (RepositoryElement)BaseGet(IndexOf(name));
            }
        }

        public RepositoryElement this[int index]
        {
            get
            {
                return (RepositoryElement)BaseGet(index);
            }
        }

        /// <summary>
        /// Both sides are lowered before comparing, so "Main" finds an element named "MAIN". The
        /// first match wins and -1 means none. A null name throws on ToLower.
        /// </summary>
        public int IndexOf(string name)
        {
            name = name.ToLower();

            for (int i = 0; i < Count; i++)
            {
                if (this[i].Name.ToLower() == name)
                {
                    return i;
                }
            }

            return -1;
        }

        public override ConfigurationElementCollectionType CollectionType
        {
            // BasicMap lets entries appear directly as <repository> elements, named by
            // ElementName, without add/remove/clear tags.
            get { return ConfigurationElementCollectionType.BasicMap; }
        }

        protected override ConfigurationElement CreateNewElement()
        {
            return new RepositoryElement();
        }

        protected override object GetElementKey(ConfigurationElement element)
        {
            return ((RepositoryElement)element).Name;
        }

        protected override string ElementName
        {
            get { return "repository"; }
        }
    }
}
