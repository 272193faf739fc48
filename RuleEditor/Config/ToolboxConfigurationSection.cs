/*
 * Supplies the toolbox categories and their activities from the "ruleEditor/toolbox" section,
 * where "category" elements hold "activity" elements. When the section is missing or lists no
 * categories, GetSection builds a default toolbox in memory instead. That default has Basic,
 * Collections and Error Handling categories of standard workflow activities, each given by an
 * assembly-qualified type name.
 */
using System;
using System.Configuration;

namespace RuleEditor.Config
{
      public class ToolboxConfigurationSection : ConfigurationSection
      {
            #region Fields

            private const string ConfigPath = "ruleEditor/toolbox";

            #endregion Fields

            #region Public Properties

            /// <summary>
            /// The empty property name makes the categories the section's default collection, so
            /// "category" elements sit directly under the section element.
            /// </summary>
            [ConfigurationProperty( "", IsDefaultCollection = true )]
            public CategoryCollection Categories
            {
                  get { return ( CategoryCollection ) this[ "" ]; }
            }

            #endregion Public Properties

            #region Public Methods

            public static ToolboxConfigurationSection GetSection()
            {
                  // The cast throws if the path is declared with another section type. Null means
                  // the section is not declared.
                  ToolboxConfigurationSection configSection = ( ToolboxConfigurationSection ) ConfigurationManager.GetSection( ConfigPath );

                  // if no section is defined, create default section
                  if( configSection == null || configSection.Categories.Count == 0 )
                  {
                        // A section that exists but has zero categories is replaced as well, so it
                        // yields the full default and not an empty toolbox.
                        configSection = new ToolboxConfigurationSection();

                        #region Basic

                        // Names act as collection keys. IndexOf returns only the first of any
                        // names that differ only in case.
                        CategoryElement categoryElement = new CategoryElement() { Name = "Basic" };
                        configSection.Categories.Add( categoryElement );

                        ActivitiesElement activitiesElement = new ActivitiesElement() { Name = "If",
                              Type="System.Activities.Statements.If, System.Activities, Version=4.0.0.0, Culture=neutral, PublicKeyToken=31bf3856ad364e35" };
                        categoryElement.Activities.Add( activitiesElement );

					activitiesElement = new ActivitiesElement() { Name = "Sequence",
						  Type = "System.Activities.Statements.Sequence, System.Activities, Version=4.0.0.0, Culture=neutral, PublicKeyToken=31bf3856ad364e35" };
					categoryElement.Activities.Add( activitiesElement );

					// This entry names a designer factory in System.Activities.Core.Presentation
					// rather than the ForEach activity itself. Like every "`1" entry, it is an
					// open generic type with one type parameter.
					activitiesElement = new ActivitiesElement() { Name = "ForEach",
						  Type = "System.Activities.Core.Presentation.Factories.ForEachWithBodyFactory`1, System.Activities.Core.Presentation, Version=4.0.0.0, Culture=neutral, PublicKeyToken=31bf3856ad364e35" };
					categoryElement.Activities.Add( activitiesElement );

					activitiesElement = new ActivitiesElement() { Name = "Switch",
						  Type = "System.Activities.Statements.Switch`1, System.Activities, Version=4.0.0.0, Culture=neutral, PublicKeyToken=31bf3856ad364e35" };
					categoryElement.Activities.Add( activitiesElement );

                  activitiesElement = new ActivitiesElement() { Name = "Assign",
                        Type = "System.Activities.Statements.Assign, System.Activities, Version=4.0.0.0, Culture=neutral, PublicKeyToken=31bf3856ad364e35" };
                  categoryElement.Activities.Add( activitiesElement );

                        #endregion Basic

                        #region Collections

                        categoryElement = new CategoryElement() { Name = "Collections" };
                        configSection.Categories.Add( categoryElement );

                        // All four collection activities are open generic types ("`1"), so these
                        // entries fix no element type.
                        activitiesElement = new ActivitiesElement() { Name = "AddToCollection",
                              Type="System.Activities.Statements.AddToCollection`1, System.Activities, Version=4.0.0.0, Culture=neutral, PublicKeyToken=31bf3856ad364e35" };
                        categoryElement.Activities.Add( activitiesElement );

                        activitiesElement = new ActivitiesElement() { Name = "ClearCollection",
                              Type="System.Activities.Statements.ClearCollection`1, System.Activities, Version=4.0.0.0, Culture=neutral, PublicKeyToken=31bf3856ad364e35" };
                        categoryElement.Activities.Add( activitiesElement );

                        activitiesElement = new ActivitiesElement() { Name = "ExistsInCollection",
                              Type="System.Activities.Statements.ExistsInCollection`1, System.Activities, Version=4.0.0.0, Culture=neutral, PublicKeyToken=31bf3856ad364e35" };
                        categoryElement.Activities.Add( activitiesElement );

                        activitiesElement = new ActivitiesElement() { Name = "RemoveFromCollection",
                              Type="System.Activities.Statements.RemoveFromCollection`1, System.Activities, Version=4.0.0.0, Culture=neutral, PublicKeyToken=31bf3856ad364e35" };
                        categoryElement.Activities.Add( activitiesElement );

                        #endregion

                        #region Error Handling

                        // Lookups compare the whole name, space included, so "Error Handling" must
                        // be matched exactly apart from case.
                        categoryElement = new CategoryElement() { Name = "Error Handling" };
                        configSection.Categories.Add( categoryElement );

                        activitiesElement = new ActivitiesElement() { Name = "Rethrow",
                              Type="System.Activities.Statements.Rethrow, System.Activities, Version=4.0.0.0, Culture=neutral, PublicKeyToken=31bf3856ad364e35" };
                        categoryElement.Activities.Add( activitiesElement );

                        activitiesElement = new ActivitiesElement() { Name = "Throw",
                              Type="System.Activities.Statements.Throw, System.Activities, Version=4.0.0.0, Culture=neutral, PublicKeyToken=31bf3856ad364e35" };
                        categoryElement.Activities.Add( activitiesElement );

                        activitiesElement = new ActivitiesElement() { Name = "TryCatch",
                              Type="System.Activities.Statements.TryCatch, System.Activities, Version=4.0.0.0, Culture=neutral, PublicKeyToken=31bf3856ad364e35" };
                        categoryElement.Activities.Add( activitiesElement );

                        #endregion
                  }

                  // Returns either the configured section, when it has at least one category, or
                  // the default built above.
                  return configSection;
            }

            #endregion Public Methods
      }
}
