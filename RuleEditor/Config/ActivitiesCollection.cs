/*
 * Maps the "activity" child elements of a toolbox category to ActivitiesElement objects, keyed by
 * their Name. Lookups by name go through IndexOf, a case-insensitive linear scan, so the string
 * indexer returns null for an unknown name rather than throwing. Add exposes BaseAdd publicly, and
 * ToolboxConfigurationSection uses it to build its default toolbox in code.
 */
using System;
using System.Configuration;

namespace RuleEditor.Config
{
      public class ActivitiesCollection : ConfigurationElementCollection
      {
            #region Public Properties

            public override ConfigurationElementCollectionType CollectionType
            {
                  // BasicMap means entries appear directly as child elements named by ElementName,
                  // with no add, remove or clear directives.
                  get { return ConfigurationElementCollectionType.BasicMap; }
            }

            public ActivitiesElement this[ string name ]
            {
                  get
                  {
                        // IndexOf runs twice here, once to test and once to fetch, and each run
                        // scans from the start up to the match.
                        if( IndexOf( name ) < 0 )
                        {
                              return null;
                        }

                        return ( ActivitiesElement ) BaseGet( IndexOf( name ) );
                  }
            }

            public ActivitiesElement this[ int index ]
            {
                  get { return ( ActivitiesElement ) BaseGet( index ); }
            }

            #endregion Public Properties

            #region Protected Methods

            protected override ConfigurationElement CreateNewElement()
            {
                  return new ActivitiesElement();
            }

            #endregion Protected Methods

            #region Protected Properties

            protected override object GetElementKey( ConfigurationElement element )
            {
                  return ( ( ActivitiesElement ) element ).Name;
            }

            protected override string ElementName
            {
                  get { return "activity"; }
            }

            #endregion Protected Properties

            #region Public Methods

            /// <summary>
            /// Lowercases both sides, so "If" and "IF" match. Returns the index of the first match,
            /// or -1 when nothing matches. A null name throws on ToLower.
            /// </summary>
            public int IndexOf( string name )
            {
                  name = name.ToLower();

                  for( int idx = 0; idx < Count; idx++ )
                  {
                        if( this[ idx ].Name.ToLower() == name )
                        {
                              return idx;
                        }
                  }

                  return -1;
            }

            public void Add( ConfigurationElement element )
            {
                  this.BaseAdd( element );
            }

            #endregion Public Methods
      }
}
