/*
 * Loads an execution-plan workflow and collects the variables and arguments in scope at its
 * RulesContainer activity, then uses that set to check rule templates and to fill builders with
 * matching arguments. LoadExecutionPlan must run first, because it resets and fills the
 * _ruleArguments dictionary that MatchesArguments, RemovedOrRenamedVariables and PopulateArguments
 * read. Scope is found by loading a workflow into a WorkflowDesigner, taking the first
 * RulesContainer in its model tree and walking up through each parent. The walk gathers variables
 * of enclosing activities, the delegate argument of ActivityAction<T> items and the arguments
 * declared on the root ActivityBuilder. Until a plan containing a RulesContainer is loaded, the
 * set is empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Activities;
using System.IO;
using System.Activities.XamlIntegration;
using System.Activities.Presentation;
using System.Activities.Presentation.Model;
using System.Activities.Presentation.Services;
using System.Xaml;
using System.Reflection;
using Enigma.RulesEngine.Activities;

namespace RuleEditor
{
      public class ExecutionPlanHelper
      {
            private ActivityBuilder _executionPlan;
            /// <summary>
            /// Scope of the loaded plan's RulesContainer, keyed by name. For a repeated name, the
            /// entry found first, nearest the container, is kept.
            /// </summary>
            private Dictionary<string, RuleArgument> _ruleArguments = new Dictionary<string, RuleArgument>();

            #region Public Methods

            public void LoadExecutionPlan( byte[] contents )
            {
                  // Clearing first means a plan without a RulesContainer leaves an empty scope
                  // instead of the previous plan's.
                  ClearExecutionPlan();

                  // The bytes are decoded as UTF-8, or as the byte-order mark says.
                  _executionPlan = XamlServices.Load( ActivityXamlServices.CreateBuilderReader( new XamlXmlReader( new StreamReader( new MemoryStream( contents ) ) ) ) ) as ActivityBuilder;

                  // Only the first RulesContainer in the model tree is used.
                  ModelItem rulesContainer = FindRulesActivity( _executionPlan );

                  if( rulesContainer != null )
                  {
                        // Passing null starts a fresh dictionary, which replaces the instance
                        // cleared above.
                        _ruleArguments = FindVariablesForActivity( rulesContainer, null );
                  }
            }

            /// <summary>
            /// The builder reader turns the template's declared members into
            /// ActivityBuilder.Properties, which are then compared with the loaded scope.
            /// </summary>
            public bool MatchesArguments( string xaml )
            {
                  ActivityBuilder ruleTemplate = XamlServices.Load( ActivityXamlServices.CreateBuilderReader( new XamlXmlReader( new StringReader( xaml ) ) ) ) as ActivityBuilder;

                  return MatchesArguments( ruleTemplate );
            }

            /// <summary>
            /// Returns true only when the builder has exactly one property per scoped name and each
            /// property's generic argument equals the scoped type. Direction is not compared.
            /// Example: scope {count:int, name:string} matches count as InOutArgument&lt;int&gt;
            /// and name as InArgument&lt;string&gt;. It fails if name is InArgument&lt;object&gt;
            /// or if a third property exists.
            /// </summary>
            public bool MatchesArguments( ActivityBuilder builder )
            {
                  // Equal counts plus every scoped name present means the two name sets are
                  // identical.
                  if( _ruleArguments.Count != builder.Properties.Count )
                  {
                        return false;
                  }

                  foreach( RuleArgument arg in _ruleArguments.Values )
                  {
                        if( !builder.Properties.Contains( arg.Name ) )
                        {
                              return false;
                        }

                        DynamicActivityProperty property = builder.Properties[ arg.Name ];

                        if( property == null )
                        {
                              return false;
                        }

                        // This compares the T of the argument type, e.g. int for InArgument<int>.
                        // A non-generic property type has no generic arguments, and indexing [0]
                        // then throws.
                        if( property.Type.GetGenericArguments()[ 0 ] != arg.Type )
                        {
                              return false;
                        }
                  }

                  return true;
            }

            /// <summary>
            /// Builds the scope around the first RulesContainer in the given XAML. Returns true
            /// when any name in the loaded scope is missing there or has another type. Names that
            /// exist only in the new XAML do not count. Example: loaded {a:int, b:string} against
            /// {a:int, b:string, c:bool} gives false, and against {a:long, b:string} gives true.
            /// </summary>
            public bool RemovedOrRenamedVariables( string xaml )
            {
                  ActivityBuilder ruleTemplate = XamlServices.Load( ActivityXamlServices.CreateBuilderReader( new XamlXmlReader( new StringReader( xaml ) ) ) ) as ActivityBuilder;
                  Dictionary<string, RuleArgument> ruleArguments;
                  ModelItem rulesContainer = FindRulesActivity( ruleTemplate );

                  if( rulesContainer != null )
                  {
                        ruleArguments = FindVariablesForActivity( rulesContainer, null );
                  }
                  else
                  {
                        ruleArguments = new Dictionary<string, RuleArgument>();
                  }
      
                  // If the new scope has fewer names, at least one old name must be missing.
                  if( _ruleArguments.Count > ruleArguments.Count )
                  {
                        return true;
                  }

                  foreach( KeyValuePair<string, RuleArgument> kvp in _ruleArguments )
                  {
                        RuleArgument oldArgument = kvp.Value;
                        
                        if( !ruleArguments.ContainsKey( kvp.Key ) )
                        {
                              return true;
                        }

                        RuleArgument newArgument = ruleArguments[ kvp.Key ];

                        if( newArgument.Name != oldArgument.Name )
                        {
                              return true;
                        }

                        // Types compare by identity, so int versus long, or List<int> versus
                        // IList<int>, counts as a change.
                        if( newArgument.Type != oldArgument.Type )
                        {
                              return true;
                        }
                  }

                  return false;
            }

            /// <summary>
            /// Replaces every property of the builder with one InOutArgument&lt;T&gt; per scoped
            /// name, whatever the original direction was. A builder filled here therefore passes
            /// MatchesArguments against the same loaded scope.
            /// </summary>
            public void PopulateArguments( ActivityBuilder builder )
            {
                  builder.Properties.Clear();

                  foreach( RuleArgument arg in _ruleArguments.Values )
                  {
                        // For example, a string variable becomes InOutArgument<string>.
                        Type argType = typeof( InOutArgument<> ).MakeGenericType( new Type[] { arg.Type } );

                        builder.Properties.Add(
                              new DynamicActivityProperty
                              {
                                    Name = arg.Name,
                                    Type = argType
                              } );
                  }
            }
            #endregion Public Methods

            #region Private Methods

            /// <summary>
            /// Loads the builder into a new WorkflowDesigner only to reach its ModelService.
            /// Searches from the model root for RulesContainer items and returns the first hit, or
            /// null when there are none.
            /// </summary>
            private static ModelItem FindRulesActivity( ActivityBuilder builder )
            {
                  WorkflowDesigner designer = new WorkflowDesigner();
                  designer.Load( builder );
                  ModelService modelService = designer.Context.Services.GetService<ModelService>();
                  IEnumerable<ModelItem> foundItems = modelService.Find( modelService.Root, typeof( RulesContainer ) );

                  if( foundItems.Count() > 0 )
                  {
                        return foundItems.ElementAt( 0 );
                  }

                  return null;
            }

            /// <summary>
            /// Recursive walk from an item up its parent chain, adding only names not yet present,
            /// so the nearest declaration of a name wins. Each item gives one of three cases: an
            /// object with a Variables property, a one-parameter ActivityAction, or the
            /// ActivityBuilder root. The walk ends at a null Parent and returns the accumulated
            /// dictionary.
            /// </summary>
            private static Dictionary<string, RuleArgument> FindVariablesForActivity( ModelItem item, Dictionary<string, RuleArgument> arguments )
            {
                  // The first call passes null, and each recursive call passes the same dictionary
                  // up.
                  if( arguments == null )
                  {
                        arguments = new Dictionary<string, RuleArgument>();
                  }

                  if( item == null )
                  {
                        return arguments;
                  }

                  object value;

                  // The item's value is read through its source property when it has one, and
                  // otherwise from the item itself.
                  if( item.Source != null )
                  {
                        value = item.Source.ComputedValue;
                  }
                  else
                  {
                        value = item.GetCurrentValue();
                  }

                  // Reflection matches any public property named Variables, such as the one on
                  // Sequence. Its value must be enumerable as Variable, or the cast throws.
                  if( value.GetType().GetProperty( "Variables" ) != null )
                  {
                        foreach( Variable v in( IEnumerable<Variable> ) value.GetType().GetProperty( "Variables" ).GetValue( value, null ) )
                        {
                              RuleArgument argument = new RuleArgument( v );

                              if( !arguments.ContainsKey( argument.Name ) )
                              {
                                    arguments.Add( argument.Name, argument );
                              }
                        }
                  }
                  else if( item.ItemType.FullName.StartsWith( "System.Activities.ActivityAction`1[" ) )
                  {
                        // The FullName prefix above matches only one-parameter ActivityAction<T>,
                        // such as a ForEach body. Its single delegate argument's direction, name
                        // and type are read through the model's Argument property, and it gets no
                        // default.
                        RuleArgument argument = new RuleArgument();

                        argument.ArgumentType = RuleArgumentType.Variable;
                        argument.Default = null;
                        argument.Direction = ( ArgumentDirection ) item.Source.Value.Properties[ "Argument" ].Value.Properties[ "Direction" ].ComputedValue;
                        argument.Name = item.Source.Value.Properties[ "Argument" ].Value.Properties[ "Name" ].ComputedValue.ToString();
                        argument.Type = ( Type ) item.Source.Value.Properties[ "Argument" ].Value.Properties[ "Type" ].ComputedValue;

                        if( !arguments.ContainsKey( argument.Name ) )
                        {
                              arguments.Add( argument.Name, argument );
                        }
                  }
                  else if( value.GetType() == typeof( ActivityBuilder ) )
                  {
                        // The root builder contributes each declared argument, with its direction
                        // and inner type.
                        ActivityBuilder builder = ( ActivityBuilder ) value;

                        foreach( DynamicActivityProperty prop in builder.Properties )
                        {
                              RuleArgument argument = new RuleArgument( prop );

                              if( !arguments.ContainsKey( argument.Name ) )
                              {
                                    arguments.Add( argument.Name, argument );
                              }
                        }
                  }

                  // The parent is processed after this item, so its names cannot displace names
                  // found closer to the container.
                  return FindVariablesForActivity( item.Parent, arguments );
            }

            private void ClearExecutionPlan()
            {
                  _executionPlan = null;
                  _ruleArguments.Clear();
            }
            #endregion Private Methods

            /// <summary>
            /// One in-scope name with its value type and direction, and whether it came from a
            /// variable or a declared argument. Default is set only when built from a Variable.
            /// </summary>
            private class RuleArgument
            {
                  #region Public Constructors

                  public RuleArgument()
                  {
                  }

                  /// <summary>
                  /// A variable has no direction, so it is recorded as InOut.
                  /// </summary>
                  public RuleArgument( Variable value )
                  {
                        Default = value.Default;
                        Name = value.Name;
                        Type = value.Type;
                        Direction = ArgumentDirection.InOut;
                        ArgumentType = RuleArgumentType.Variable;
                  }

                  public RuleArgument( DynamicActivityProperty value )
                  {
                        Name = value.Name;

                        // BaseType is the non-generic argument base, so InArgument<int> yields the
                        // name "InArgument" and the type int. A property type matching none of the
                        // three leaves Type null and Direction at its default, In.
                        if( value.Type.BaseType.Name.StartsWith( "InArgument" ) )
                        {
                              Type = value.Type.GetGenericArguments()[ 0 ];
                              Direction = ArgumentDirection.In;
                        }
                        else if( value.Type.BaseType.Name.StartsWith( "OutArgument" ) )
                        {
                              Type = value.Type.GetGenericArguments()[ 0 ];
                              Direction = ArgumentDirection.Out;
                        }
                        else if( value.Type.BaseType.Name.StartsWith( "InOutArgument" ) )
                        {
                              Type = value.Type.GetGenericArguments()[ 0 ];
                              Direction = ArgumentDirection.InOut;
                        }

                        ArgumentType = RuleArgumentType.Argument;
                  }
                  #endregion Public Constructors


                  public ActivityWithResult Default { get; set; }
                  public string Name { get; set; }
                  public Type Type { get; set; }
                  public ArgumentDirection Direction { get; set; }
                  public RuleArgumentType ArgumentType { get; set; }
            }

            private enum RuleArgumentType
            {
                  Variable = 0,
                  Argument = 1
            }
      }
}
