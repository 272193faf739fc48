/*
 * Reads the "ruleEditor/security" section, which sets the access level for execution plans, rule
 * templates, rules and reference assemblies, plus two flags for creating and opening repositories.
 * Every setting defaults to its most permissive value: Modify for the levels and true for the
 * flags. GetSection falls back to a new instance when the section is absent, so callers get an
 * object whose properties all carry those defaults.
 */
using System.Configuration;

namespace RuleEditor.Config
{
      public class SecurityConfigurationSection : ConfigurationSection
      {
            #region Public Enumerations

            /// <summary>
            /// Access rises with the value: Hide (0), then ViewOnly (1), then Modify (2). In
            /// configuration text a value can be given by member name, e.g.
            /// rulePermission="ViewOnly".
            /// </summary>
            public enum SimplePermission
            {
                  Hide = 0,
                  ViewOnly = 1,
                  Modify = 2
            }
            #endregion Public Enumerations

            #region Fields

            /// <summary>
            /// The section must be declared under this group/section path in the application
            /// configuration, or GetSection sees null.
            /// </summary>
            private const string ConfigPath = "ruleEditor/security";

            #endregion Fields

            #region Public Properties

            /// <summary>
            /// There is no setter, so each value comes only from configuration or from the default.
            /// </summary>
            [ConfigurationProperty( "executionPlanPermission", DefaultValue = SimplePermission.Modify )]
            public SimplePermission ExecutionPlanPermission
            {
                  get { return ( SimplePermission ) this[ "executionPlanPermission" ]; }
            }

            [ConfigurationProperty( "ruleTemplatePermission", DefaultValue = SimplePermission.Modify )]
            public SimplePermission RuleTemplatePermission
            {
                  get { return ( SimplePermission ) this[ "ruleTemplatePermission" ]; }
            }

            [ConfigurationProperty( "rulePermission", DefaultValue = SimplePermission.Modify )]
            public SimplePermission RulePermission
            {
                  get { return ( SimplePermission ) this[ "rulePermission" ]; }
            }

            [ConfigurationProperty( "referenceAssemblyPermission", DefaultValue = SimplePermission.Modify )]
            public SimplePermission ReferenceAssemblyPermission
            {
                  get { return ( SimplePermission ) this[ "referenceAssemblyPermission" ]; }
            }

            [ConfigurationProperty( "createNewRepositoryPermission", DefaultValue = true  )]
            public bool CreateNewRepositoryPermission
            {
                  get { return ( bool ) this[ "createNewRepositoryPermission" ]; }
            }

            [ConfigurationProperty( "openExistingRepositoryPermission", DefaultValue = true )]
            public bool OpenExistingRepositoryPermission
            {
                  get { return ( bool ) this[ "openExistingRepositoryPermission" ]; }
            }
            #endregion Public Properties

            #region Public Methods

            public static SecurityConfigurationSection GetSection()
            {
                  // The cast throws if this path is declared with some other section type. A null
                  // result means no section is declared at that path.
                  SecurityConfigurationSection configSection = ( SecurityConfigurationSection ) ConfigurationManager.GetSection( ConfigPath );

                  // if no section is defined, create default section
                  if( configSection == null )
                  {
                        configSection = new SecurityConfigurationSection();
                  }

                  return configSection;
            }

            #endregion Public Methods
      }
}
