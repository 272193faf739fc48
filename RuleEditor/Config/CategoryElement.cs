/*
 * Describes one toolbox category: its name, which is its key in the category collection and
 * defaults to "develop", and its activities. The activities collection is the element's default
 * collection, so "activity" elements sit directly under the "category" element.
 */
using System.Configuration;

namespace RuleEditor.Config
{
      public class CategoryElement : ConfigurationElement
      {
            #region Public Properties

            [ConfigurationProperty( "name", DefaultValue = "develop", IsRequired = true, IsKey = true )]
            public string Name
            {
                  get { return ( string ) this[ "name" ]; }
                  set { this[ "name" ] = value; }
            }

            #endregion

            [ConfigurationProperty( "", IsDefaultCollection = true )]
            public ActivitiesCollection Activities
            {
                  get { return ( ActivitiesCollection ) this[ "" ]; }
            }
      }
}
