/*
 * Maps the "category" child elements of the toolbox section to CategoryElement objects, keyed by
 * Name. As with activities, lookup by name uses the case-insensitive IndexOf, so the string
 * indexer gives null for a name that is not present, and the public Add lets the section build its
 * default categories in code.
 */
using System;
using System.Configuration;

namespace RuleEditor.Config
{
      public class CategoryCollection : ConfigurationElementCollection
      {
            #region Public Properties

            public override ConfigurationElementCollectionType CollectionType
            {
                  // With BasicMap, each category is written directly as a "category" element,
                  // without add, remove or clear directives.
                  get { return ConfigurationElementCollectionType.BasicMap; }
            }

            public CategoryElement this[ string name ]
            {
                  get
                  {
                        // Each IndexOf call is a full scan up to the match, and this getter makes
                        // two calls.
                        if( IndexOf( name ) < 0 )
                        {
                              return null;
                        }

                        return ( CategoryElement ) BaseGet( IndexOf( name ) );
                  }
            }

            public CategoryElement this[ int index ]
            {
                  get { return ( CategoryElement ) BaseGet( index ); }
            }

            #endregion Public Properties

            #region Protected Methods

            protected override ConfigurationElement CreateNewElement()
            {
                  return new CategoryElement();
            }

            #endregion Protected Methods

            #region Protected Properties

            protected override object GetElementKey( ConfigurationElement element )
            {
                  return ( ( CategoryElement ) element ).Name;
            }

            protected override string ElementName
            {
                  get { return "category"; }
            }

            #endregion Protected Properties

            #region Public Methods

            /// <summary>
            /// Compares lowercased names and returns the first match: with "Basic" at index 0,
            /// "basic" gives 0 and "Missing" gives -1. A null name throws on ToLower.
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
