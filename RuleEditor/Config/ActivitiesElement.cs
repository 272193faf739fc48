/*
 * Holds one toolbox activity entry: a required name, which is the key within its category's
 * activity collection, and a required type string that gives the activity's assembly-qualified
 * type name.
 */
using System;
using System.Configuration;

namespace RuleEditor.Config
{
      public class ActivitiesElement : ConfigurationElement
      {
            #region Public Properties

            [ConfigurationProperty( "name", DefaultValue = "", IsRequired = true, IsKey = true )]
            public string Name
            {
                  get { return ( string ) this[ "name" ]; }
                  set { this[ "name" ] = value; }
            }

            [ConfigurationProperty( "type", DefaultValue = "", IsRequired = true, IsKey = false )]
            public string Type
            {
                  get { return ( string ) this[ "type" ]; }
                  set { this[ "type" ] = value; }
            }

            #endregion
      }
}
