using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Xaml;
using System.Linq;
using System.Activities;
using System.Activities.Core.Presentation;
using System.Activities.Presentation;
using System.Activities.Presentation.Model;
using System.Activities.Presentation.Services;
using System.Activities.Presentation.Toolbox;
using System.Activities.Presentation.View;
using System.Activities.XamlIntegration;
using System.Activities.Statements;

using Enigma.RulesEngine;
using Enigma.RulesEngine.Activities;

using Microsoft.Win32;
using Microsoft.VisualBasic;

using LogicNP.CryptoLicensing;

namespace RuleEditor
{
    public partial class MainWindow : Window
    {
        #region Instance Fields

        /// <summary>
        /// Designer for the item currently open; EditWorkflow replaces it with a new instance every
        /// time and UnloadDesigner sets it to null, so the handlers that use it expect an item to
        /// be open.
        /// </summary>
        private WorkflowDesigner _workflowDesigner;
        /// <summary>
        /// The ToolboxControl declared in toolboxArea, taken over by CreateToolbox; categories are
        /// added and removed from it at runtime as repositories, reference assemblies and workflows
        /// change.
        /// </summary>
        private ToolboxControl _toolboxControl;
        /// <summary>
        /// Built around messageListBox in the constructor and published into each new designer's
        /// service container by InitializeDesigner.
        /// </summary>
        private ValidationErrorService _errorService;
        /// <summary>
        /// The "Auto" category built by AutoAddActivitiesToToolbox, kept so the next call can
        /// remove it before adding a fresh one.
        /// </summary>
        private ToolboxCategory _autoAddedCategory;
        /// <summary>
        /// Repository being edited; null until one is opened. Every open and new-repository handler
        /// unloads the current one before assigning a new one through LoadRepository.
        /// </summary>
        private IRuleRepository _repository;
        /// <summary>
        /// Tree view model rebuilt by LoadRepository; after every add or remove,
        /// treeView.ItemsSource is reassigned from its Children().
        /// </summary>
        private RepositoryViewModel _rvm;
        /// <summary>
        /// Created by CreateEditorService only when the IntelliSense menu item is checked; disposed
        /// through reflection when the designer is unloaded or the window closes.
        /// </summary>
        private IExpressionEditorService _expressionEditor;
        /// <summary>
        /// Tree node of the item currently open; selection and delete handlers compare against it
        /// and Revert reloads it.
        /// </summary>
        private RepositoryItemViewModel _currentRepositoryItemViewModel;
        /// <summary>
        /// Read once in the constructor; ApplySecurity, the delete handler and
        /// CalculateSaveMenuEnabled read its permissions without a null check.
        /// </summary>
        private Config.SecurityConfigurationSection _securityPermissions;
        /// <summary>
        /// Category holding RulesContainer; it exists only while the execution plan is the open
        /// item (see ShowHideExecutionPlanActivity).
        /// </summary>
        private ToolboxCategory _enigmaToolboxCategory;
        private Config.ToolboxConfigurationSection _toolboxConfig;
        private Config.RepositoriesConfigurationSection _repositoriesConfig;
        /// <summary>
        /// Incremented by TestAddValueChangedCallback; IsDependencyPropertiesInitialized resets it
        /// to 0 and reads it back to learn whether that callback is attached.
        /// </summary>
        private int _testDepencencyChanged = 0;
        #endregion // Instance Fields

        #region Lists

        /// <summary>
        /// Created to keep track of which activities have been added to the Toolbox
        /// </summary>
        private HashSet<Type> _loadedToolboxActivities = new HashSet<Type>();

        /// <summary>
        /// Created to keep track of which repositories (assemblies) references have been added to the Toolbox
        /// </summary>
        private Dictionary<string, ToolboxCategory> _referencedCategories = new Dictionary<string, ToolboxCategory>();

        /// <summary>
        /// Created to keep track of assemblies (reference files) stored in the repository
        /// </summary>
        private Dictionary<string, Assembly> _allReferencedAssemblies  = new Dictionary<string, Assembly>();

        /// <summary>
        /// Assemblies loaded for the current repository, searched by RepositoryAssemblyResolver.
        /// Cleared by UnloadRepository, while _allReferencedAssemblies keeps the loaded assemblies
        /// for reuse; the same assembly can appear here more than once.
        /// </summary>
        private List<Assembly> _referencedAssemblies = new List<Assembly>();
        /// <summary>
        /// Holds the parsed execution plan: EditWorkflow uses it to populate arguments of rules and
        /// templates, and SaveCurrentWorkflow uses it to validate them.
        /// </summary>
        private ExecutionPlanHelper _executionPlanHelper = new ExecutionPlanHelper();

        /// <summary>
        /// Keeps the temporary files of the loaded reference assemblies alive
        /// </summary>
        private List<TemporaryFile> _tempFiles = new List<TemporaryFile>();
        #endregion // Lists

        #region Property fields
        /// <summary>
        /// This filed is the target of the CurrentRepositoryItem dependency property. And is used for updating the workflow titel in the
        /// window titel bar.
        /// 
        /// The current reposity item reprecons the item in the Repository that the user is editing.
        /// </summary>
        public static readonly DependencyProperty CurrentRepositoryItemProperty = DependencyProperty.Register("CurrentRepositoryItem",
                                                                                                              typeof(RepositoryItem),
                                                                                                              typeof(MainWindow));

        /// <summary>
        /// Name of the open item (category path included for rules); any change triggers
        /// CalculateWindowTitle.
        /// </summary>
        public static readonly DependencyProperty WorkflowTitleProperty = DependencyProperty.Register("WorkflowTitle",
                                                                                                      typeof(string),
                                                                                                      typeof(MainWindow));
        /// <summary>
        /// Probe property with no other role: assigning it tells IsDependencyPropertiesInitialized
        /// whether value-changed handlers are already attached.
        /// </summary>
        public static readonly DependencyProperty TestAddValueChangedProperty = DependencyProperty.Register("TestAddValueChanged",
                                                                                                            typeof(string),
                                                                                                            typeof(MainWindow));
        /// <summary>
        /// Set to true by Designer_ModelChanged and back to false after loading, saving or exiting;
        /// it drives the title's asterisk, SaveMenuEnabled and the Revert button's IsEnabled
        /// binding.
        /// </summary>
        public static readonly DependencyProperty IsModifiedProperty = DependencyProperty.Register("IsModified",
                                                                                                   typeof(bool), 
                                                                                                   typeof(MainWindow));

        /// <summary>
        /// Recomputed by CalculateSaveMenuEnabled and bound to the injected Save button's
        /// IsEnabled.
        /// </summary>
        public static readonly DependencyProperty SaveMenuEnabledProperty = DependencyProperty.Register("SaveMenuEnabled",
                                                                                                          typeof(bool),
                                                                                                          typeof(MainWindow),
                                                                                                          new PropertyMetadata(false));

        /// <summary>
        /// Recomputed by CalculateWindowTitle from WorkflowTitle and IsModified.
        /// </summary>
        public static readonly DependencyProperty WindowTitleProperty = DependencyProperty.Register("WindowTitle",
                                                                                                    typeof(string),
                                                                                                    typeof(MainWindow),
                                                                                                    new PropertyMetadata("Rule Editor"));
        #endregion // Property fields

        #region Property getters/setters
        /// <summary>
        /// This is the current reposity item reprecons the item in the Repository that the user is editing.
        /// </summary>
        public RepositoryItem CurrentRepositoryItem
        {
            get { return (RepositoryItem)GetValue(CurrentRepositoryItemProperty); }
            set { SetValue(CurrentRepositoryItemProperty, value); }
        }

        public string WorkflowTitle
        {
            get { return (string)GetValue(WorkflowTitleProperty); }
            set { SetValue(WorkflowTitleProperty, value); }
        }
        public string TestAddValueChanged
        {
            get { return (string)GetValue(TestAddValueChangedProperty); }
            set { SetValue(TestAddValueChangedProperty, value); }
        }

        public bool IsModified
        {
            get { return (bool)GetValue(IsModifiedProperty); }
            set { SetValue(IsModifiedProperty, value); }
        }

        public bool SaveMenuEnabled
        {
            get { return (bool)GetValue(SaveMenuEnabledProperty); }
            set { SetValue(SaveMenuEnabledProperty, value); }
        }

        public string WindowTitle
        {
            get { return (string)GetValue(WindowTitleProperty); }
            set { SetValue(WindowTitleProperty, value); }
        }
        #endregion Property getters/setters

        /// <summary>
        /// Initializes a new instance of the <see cref="MainWindow"/> class.
        /// </summary>
        public MainWindow()
        {
            // Any failure while building the window is written to the console, shown in a message
            // box and rethrown, so the caller never gets a partly built window.
            try
            {
                this.InitializeComponent();

                AttachCommands();

                // The three sections are read before InsertRepositoryMenus and ApplySecurity,
                // which both depend on them; ApplySecurity dereferences _securityPermissions
                // directly.
                _toolboxConfig = Config.ToolboxConfigurationSection.GetSection();
                _repositoriesConfig = Config.RepositoriesConfigurationSection.GetSection();
                _securityPermissions = Config.SecurityConfigurationSection.GetSection();

                // Menus are inserted before security is applied because ApplySecurity may collapse
                // the Open menu or its separator, which must exist by then.
                InsertRepositoryMenus();
                ApplySecurity();

                _errorService = new ValidationErrorService(messageListBox);

                // Reference assemblies are loaded from temporary files, so the runtime may not
                // find them by name; this handler answers those lookups from
                // _referencedAssemblies.
                AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(RepositoryAssemblyResolver);

                // Registers the standard activity designers with the designer metadata store; this
                // must precede any WorkflowDesigner.Load so activities render with their
                // designers.
                DesignerMetadata d = new DesignerMetadata();
                d.Register();

                // Start with default toolbox controll
                _toolboxControl = CreateToolbox();
                // CreateToolbox reads the existing toolboxArea.Child, so the control must already
                // be there from XAML; it is assigned back here.
                toolboxArea.Child = _toolboxControl;

                // Opened last because loading a repository adds categories to _toolboxControl and
                // applies the security flags read above.
                OpenDefaultRepository();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
                // A window that failed to initialize is not shown half-built
                MessageBox.Show(ex.Message, "Rule Editor", MessageBoxButton.OK, MessageBoxImage.Error);
                // Rethrows with the original stack after the user has seen the message.
                throw;
            }
        }

        /// <summary>
        /// Attaches the commands.
        /// </summary>
        private void AttachCommands()
        {
            // Routes the Close command to CommandExitExecuted, which asks about unsaved changes
            // before closing.
            CommandBindings.Add(new CommandBinding(ApplicationCommands.Close, CommandExitExecuted));
        }

        /// <summary>
        /// Commands the exit executed.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="System.Windows.Input.ExecutedRoutedEventArgs"/> instance containing the event data.</param>
        private void CommandExitExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            // IsModified is cleared before Close so Window_Closing, which calls IsCloseAllowed
            // again, does not prompt a second time.
            if (IsCloseAllowed())
            {
                this.IsModified = false;
                this.Close();
            }
        }

        /// <summary>
        /// Handles the ModelChanged event of the Designer control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        private void Designer_ModelChanged(object sender, EventArgs e)
        {
            // For the execution plan, the root activity's Name is set back to the tree item's name
            // on every model change, so the plan cannot be renamed from the property grid.
            if (_currentRepositoryItemViewModel.Type == ItemType.ExecutionPlan)
            {
                ModelService modelService = _workflowDesigner.Context.Services.GetService<ModelService>();
                modelService.Root.Properties["Name"].SetValue(_currentRepositoryItemViewModel.Name);
            }
            IsModified = true;
        }

        /// <summary>
        /// Asks for a backslash-separated path; AddRule splits it into category and rule name.
        /// </summary>
        private void menuAddEmptyRule_Click(object sender, RoutedEventArgs e)
        {
            if (!IsCloseAllowed())
            {
                return;
            }

            string itemName = Interaction.InputBox("Please enter a name for the new rule.", "Add New Template", @"category\subcategory\MyRule1");
            if (string.IsNullOrWhiteSpace(itemName))
            {
                return;
            }

            // Path.GetFileName takes the last segment, so "category\subcategory\MyRule1" produces
            // an activity named "MyRule1".
            AddRule(itemName, CreateEmptyActivityBuilder(Path.GetFileName(itemName)));
        }

        /// <summary>
        /// Stores a rule named category\subcategory\Name, adds it to the tree and opens it.
        /// </summary>
        private void AddRule(string itemName, byte[] contents)
        {
            // Example: "a\b\R1" gives Name "R1" and Category "a\b"; a bare "R1" gives an empty
            // category, since Path.GetDirectoryName returns an empty string when there is no
            // directory part.
            string theRuleName = Path.GetFileName(itemName);
            string theCategoryName = Path.GetDirectoryName(itemName);

            RepositoryItem item = new RepositoryItem()
            {
                Type = RepositoryItemType.Rule,
                Category = theCategoryName,
                Name = theRuleName
            };

            // Stored in the repository first, then added to the tree; AddRule does not ask about
            // unsaved changes, so its callers call IsCloseAllowed beforehand.
            _repository.AddItem(item, contents);

            RepositoryItemViewModel vm = _rvm.AddItem(item);
            treeView.ItemsSource = _rvm.Children();

            // Opens the new rule at once, replacing whatever was in the designer.
            this.EditWorkflow(vm);
        }

        private void menuAddReference_Click(object sender, RoutedEventArgs e)
        {
            // Configure open file dialog box
            OpenFileDialog dlg = new OpenFileDialog();
            dlg.AddExtension = true;
            dlg.CheckPathExists = true;
            dlg.DefaultExt = ".dll";
            // "*dll" matches any file name that ends in dll, with or without the dot.
            dlg.Filter = "Assemblies (.dll)|*dll|All files|*.*";
            dlg.FilterIndex = 0;

            // Show open file dialog box
            bool? result = dlg.ShowDialog(this);

            // ShowDialog returns a nullable bool; only an explicit true counts as a chosen file.
            if (result != null && result.Value)
            {
                byte[] fileBytes = File.ReadAllBytes(dlg.FileName);

                RepositoryItem item = new RepositoryItem();
                item.Type = RepositoryItemType.ReferenceAssembly;
                item.Name = Path.GetFileName(dlg.FileName);

                // A reference with the same name is replaced. UnloadRefenceAssembly reads the old
                // bytes from the repository to find the loaded assembly and drop its toolbox
                // items, so it must run before UpdateItem overwrites them.
                if (RepositoryItemExists(item))
                {
                    UnloadRefenceAssembly(item);
                    _repository.UpdateItem(item, fileBytes);
                }
                else
                {
                    _repository.AddItem(item, fileBytes);
                    _rvm.AddItem(item);
                    treeView.ItemsSource = _rvm.Children();
                }

                // Identical bytes reuse the already loaded assembly;
                // AddReferencedActivitiesToToolbox then adds nothing if a category with the
                // assembly's simple name already exists.
                Assembly assemblyToAdd = LoadReferenceAssembly(fileBytes);
                AddReferencedActivitiesToToolbox(assemblyToAdd);
            }
        }

        private void menuAddRuleFromTemplate_Click(object sender, RoutedEventArgs e)
        {
            // Ensures the title, save-state and toolbox handlers are attached before anything sets
            // the dependency properties.
            WireUpFormDependencyProperties();

            if (!IsCloseAllowed())
            {
                return;
            }

            RepositoryItemViewModel selected = treeView.SelectedItem as RepositoryItemViewModel;
            // Defaults to the selected tree item's name when it is a template, otherwise to a
            // placeholder name.
            string templateName = Interaction.InputBox("Please enter the name of the rule template.", "Add Rule from Template",
                                                       (selected != null && selected.Type == ItemType.RuleTemplate) ? selected.Name : "NewTemplate1");
            if (string.IsNullOrWhiteSpace(templateName))
            {
                return;
            }

            string itemName = Interaction.InputBox("Please enter a name for the new rule.", "Add Rule from Template", @"category\subcategory\MyRule1");
            if (string.IsNullOrWhiteSpace(itemName))
            {
                return;
            }

            // The rule starts as a copy of the template, with its activity named after the rule
            string templateXaml = LoadXamlFile(new RepositoryItemViewModel(new RepositoryItem() { Type = RepositoryItemType.RuleTemplate, Name = templateName }));
            // CreateBuilderReader turns the template's x:Class XAML into an ActivityBuilder; the
            // cast with as yields null for any other root type.
            ActivityBuilder builder = XamlServices.Load(ActivityXamlServices.CreateBuilderReader(new XamlXmlReader(new StringReader(templateXaml)))) as ActivityBuilder;
            builder.Name = Path.GetFileName(itemName);

            // AddRule stores the serialized builder under the new path and opens it.
            AddRule(itemName, SerializeActivityBuilder(builder));
        }

        /// <summary>
        /// Templates are stored without a category; only the name typed here identifies them.
        /// </summary>
        private void menuAddTemplate_Click(object sender, RoutedEventArgs e)
        {
            if (!IsCloseAllowed())
            {
                return;
            }

            string itemName = Interaction.InputBox("Please enter a name for the new template.", "Add New Template", "NewTemplate1");
            if (string.IsNullOrWhiteSpace(itemName))
            {
                return;
            }

            RepositoryItem item = new RepositoryItem()
            {
                Type = RepositoryItemType.RuleTemplate,
                Name = itemName
            };

            // Seeded with an empty ActivityBuilder named after the template.
            _repository.AddItem(item, CreateEmptyActivityBuilder(itemName));

            RepositoryItemViewModel vm = _rvm.AddItem(item);
            treeView.ItemsSource = _rvm.Children();
            
            this.EditWorkflow(vm);
        }

        /// <summary>
        /// The current repository is unloaded before the folder dialog appears, so cancelling
        /// leaves no repository loaded.
        /// </summary>
        private void menuNewFilesystemRepository_Click(object sender, RoutedEventArgs e)
        {
            if (!IsCloseAllowed())
            {
                return;
            }

            if (_repository != null)
            {
                this.UnloadRepository();
            }

            System.Windows.Forms.FolderBrowserDialog dlg = new System.Windows.Forms.FolderBrowserDialog();

            dlg.RootFolder = Environment.SpecialFolder.Desktop;
            dlg.SelectedPath = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            dlg.Description = "Select the root directory of the new Filesystem Repository";

            if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                // CreateDirectory does nothing if the folder already exists.
                Directory.CreateDirectory(dlg.SelectedPath);

                FilesystemRuleRepository repository = new FilesystemRuleRepository(dlg.SelectedPath);

                // The execution plan item has no name or category; the same empty key is used to
                // read it back in LoadRepository.
                RepositoryItem item = new RepositoryItem()
                {
                    Type = RepositoryItemType.ExecutionPlan
                };

                // Every new repository starts with an execution plan whose implementation is an
                // empty RulesContainer.
                repository.AddItem(item, CreateExecutionTemplate());

                LoadRepository(repository);
            }
        }

        /// <summary>
        /// Same sequence as the filesystem variant, except the zip file has to be created empty
        /// before the repository object can open it.
        /// </summary>
        private void menuNewZipfileRepository_Click(object sender, RoutedEventArgs e)
        {
            if (!IsCloseAllowed())
            {
                return;
            }

            if (_repository != null)
            {
                this.UnloadRepository();
            }

            SaveFileDialog dlg = new SaveFileDialog();
            dlg.AddExtension = true;
            dlg.CheckPathExists = true;
            dlg.DefaultExt = ".zip";
            dlg.Filter = "Zip files (.zip)|*zip|All files|*.*";
            dlg.FilterIndex = 0;

            // A nullable true means the user confirmed a file name.
            bool? result = dlg.ShowDialog(this);

            if (result != null && result.Value)
            {
                // Create an empty zipfile to hold the execution template
                ZipfileRuleRepository.CreateEmptyRepository(dlg.FileName);

                ZipfileRuleRepository repository = new ZipfileRuleRepository(dlg.FileName);

                RepositoryItem item = new RepositoryItem()
                {
                    Type = RepositoryItemType.ExecutionPlan
                };

                repository.AddItem(item, CreateExecutionTemplate());

                LoadRepository(repository);
            }
        }

        /// <summary>
        /// Opening only constructs the repository on the selected folder; LoadRepository does all
        /// loading.
        /// </summary>
        private void menuOpenFilesystemRepository_Click(object sender, RoutedEventArgs e)
        {
            if (!IsCloseAllowed())
            {
                return;
            }

            if (_repository != null)
            {
                this.UnloadRepository();
            }

            System.Windows.Forms.FolderBrowserDialog dlg = new System.Windows.Forms.FolderBrowserDialog();
            dlg.RootFolder = Environment.SpecialFolder.Desktop;
            dlg.SelectedPath = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            dlg.Description = "Select the root directory of the Filesystem Repository";

            if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                LoadRepository(new FilesystemRuleRepository(dlg.SelectedPath));
            }
        }

        private void menuOpenZipFileRepository_Click(object sender, RoutedEventArgs e)
        {
            if (!IsCloseAllowed())
            {
                return;
            }

            if (_repository != null)
            {
                this.UnloadRepository();
            }

            OpenFileDialog dlg = new OpenFileDialog();
            dlg.AddExtension = true;
            // The path is not checked here, so a name that does not exist reaches
            // ZipfileRuleRepository unchanged.
            dlg.CheckPathExists = false;
            dlg.DefaultExt = ".zip";
            dlg.Filter = "Zip files (.zip)|*zip|All files|*.*";
            dlg.FilterIndex = 0;

            bool? result = dlg.ShowDialog(this);

            if (result != null && result.Value)
            {
                LoadRepository(new ZipfileRuleRepository(dlg.FileName));
            }
        }

        /// <summary>
        /// Runs the workflow in the designer, including unsaved edits, and shows its console output
        /// in a message box.
        /// </summary>
        private void menuRun_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Flush writes the current model into Text; without it the run would use stale
                // XAML.
                _workflowDesigner.Flush();

                Activity activity = null;
                using (StringReader sr = new StringReader(_workflowDesigner.Text))
                {
                    // ActivityXamlServices.Load turns the x:Class XAML into a runnable dynamic
                    // activity.
                    activity = ActivityXamlServices.Load(sr);
                }

                if (activity != null)
                {
                    StringBuilder sb = new StringBuilder();
                    TextWriter standardOutput = Console.Out;

                    // Console output is collected into sb while the workflow runs on the UI
                    // thread; the finally block shows the collected text even when the invocation
                    // threw, so partial output is visible.
                    using (StringWriter sw = new StringWriter(sb))
                    {
                        // Capture the console output while the WorkflowInvoker runs; it is restored afterwards
                        Console.SetOut(sw);

                        try
                        {
                            // WorkflowInvoker.Invoke runs synchronously, so the window is
                            // unresponsive until the workflow completes.
                            WorkflowInvoker.Invoke(activity);
                        }
                        catch (Exception ex)
                        {
                            MessageBox.Show(this, ex.Message, "Exception", MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                        finally
                        {
                            MessageBox.Show(this, sb.ToString(), "Results", MessageBoxButton.OK, MessageBoxImage.Information);
                        }
                    }

                    // Redirect the console output back to what it was, we're using a MessageBox now instead of the console to show results, remember!
                    Console.SetOut(standardOutput);
                }
            }
            catch (Exception ex)
            {
                // Catches failures outside the invocation itself, such as XAML that does not load.
                MessageBox.Show(this, ex.Message, "Outer Exception", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void menuSave_Click(object sender, RoutedEventArgs e)
        {
            // Shared by the Save menu item and the injected Save button.
            SaveCurrentWorkflow();
        }

        private void menuRevert_Click(object sender, RoutedEventArgs e)
        {
            // Reloads the open item from the repository, discarding designer edits without a
            // confirmation prompt.
            this.EditWorkflow(_currentRepositoryItemViewModel);
        }

        /// <summary>
        /// Delete removes the selected tree item from the repository; categories are removed with
        /// everything under them.
        /// </summary>
        private void treeView_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Delete)
            {
                if (!(treeView.SelectedItem is RepositoryItemViewModel)) return;

                RepositoryItemViewModel vm = (RepositoryItemViewModel) treeView.SelectedItem;
                bool viewingItemBeingDeleted = false;

                // The execution plan can never be deleted.
                if (vm.Type == ItemType.ExecutionPlan) return;

                // Check security permissions
                if (vm.Type == ItemType.ReferenceAssembly && _securityPermissions.ReferenceAssemblyPermission != Config.SecurityConfigurationSection.SimplePermission.Modify) return;
                if (vm.Type == ItemType.RuleTemplate && _securityPermissions.RuleTemplatePermission != Config.SecurityConfigurationSection.SimplePermission.Modify) return;
                // The rule permission check applies to every item type, so deleting a template or
                // a reference assembly also needs Rule Modify in addition to its own permission.
                if (_securityPermissions.RulePermission != Config.SecurityConfigurationSection.SimplePermission.Modify) return;

                if (MessageBox.Show(this, String.Format("Are you sure you want to delete {0}?", vm.Name), String.Format("Delete {0}", vm.Type), MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.No)
                {
                    return;
                }
                // Remembered before removal so the editor can move to the execution plan
                // afterwards.
                if (vm.Equals(_currentRepositoryItemViewModel))
                {
                    viewingItemBeingDeleted = true;
                }

                if (vm.Type == ItemType.ReferenceAssembly)
                {

                    // Rebuilds the repository key from the tree node so the assembly's bytes can
                    // be read before they are deleted.
                    RepositoryItem repItem = new RepositoryItem()
                    {
                        Type = vm.GetRepositoryItemType(),
                        Category = vm.GetCategory(),
                        Name = vm.Name
                    };
                    // Get the referenced assembly out of memory before it's removed from the repository
                    UnloadRefenceAssembly(repItem);
                }

                // Deletes from the repository first, then from the view model, then refreshes the
                // tree.
                this.RemoveRepositoryItem(vm);
                _rvm.RemoveItem(vm);
                treeView.ItemsSource = _rvm.Children();

                // Only when the execution plan is visible does the editor switch to it after the
                // open item was deleted.
                if (_securityPermissions.ExecutionPlanPermission != Config.SecurityConfigurationSection.SimplePermission.Hide)
                {
                    if (viewingItemBeingDeleted)
                    {
                        this.EditWorkflowExecutionPlan();
                    }
                }
            }
        }

        /// <summary>
        /// Opens the newly selected item if it is a workflow; reselecting the open item does
        /// nothing.
        /// </summary>
        private void treeView_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (e.NewValue == null)
            {
                return;
            }

            // An exact type test, so only RepositoryItemViewModel nodes are handled.
            if (e.NewValue.GetType() == typeof(RepositoryItemViewModel))
            {
                RepositoryItemViewModel vm = (RepositoryItemViewModel)e.NewValue;

                if (vm.Equals(_currentRepositoryItemViewModel))
                {
                    return;
                }

                // Category and reference-assembly nodes are selectable but do not open in the
                // designer.
                if (vm.Type == ItemType.ExecutionPlan || vm.Type == ItemType.Rule || vm.Type == ItemType.RuleTemplate)
                {
                    // Declining the unsaved-changes prompt keeps the current item open although
                    // the tree selection has moved.
                    if (!IsCloseAllowed())
                    {
                        return;
                    }

                    this.EditWorkflow(vm);
                }
            }
        }

        /// <summary>
        /// Occurs when the closing event has fired on the window. This allows closing to be canceled while there are unsaved changes.
        /// </summary>
        /// <param name="sender">The window.</param>
        /// <param name="e">The <see cref="System.ComponentModel.CancelEventArgs"/> instance containing the event data.</param>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Cancelling the Closing event keeps the window open when the user chooses not to lose
            // unsaved changes.
            if (!IsCloseAllowed())
            {
                e.Cancel = true;
                return;
            }

            if (_expressionEditor != null)
            {
                // IExpressionEditorService declares no Dispose, so a public parameterless Dispose
                // is looked up on the runtime type and invoked only if found.
                MethodInfo dispose = _expressionEditor.GetType().GetMethod("Dispose");
                if (dispose != null)
                {
                    dispose.Invoke(_expressionEditor, null);
                }
                _expressionEditor = null;
            }
        }

        /// <summary>
        /// Method called when the Window has loaded all it's components.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        private void Window_Loaded(object sender, EventArgs e)
        {
            // For some reason (maybe during instantiation of the Window and its components)
            // we weren't getting tripped off.  We make a check here to make sure the
            // dependant PropertyChanged events are wired up.
            this.WireUpFormDependencyProperties();

            // We only force the license code when it's loaded the first time
            string publicKeyNCryptoCode = @"<CRYPTOLICENSING_PUBLIC_KEY>";
            // The license object is built from the embedded public key.
            CryptoLicense license = new CryptoLicense(publicKeyNCryptoCode);

            // Load license from file
            if (!license.Load())
            {
                // Force the license code when licesne file is not found
                license.LicenseCode = @"<LICENSE_CODE>";

                // Save license to file to specific folder
                license.Save();
            }

            license.LicenseServiceURL = "http://licensing.vendor.example/RulesEngine/licensing/Service.asmx";

            // Check license status before launching the editor, if it's invalid or an evaluation show the evaluation dialog
            if (license.Status != LicenseStatus.Valid || license.IsEvaluationLicense())
            {
                // Set evaluation dialog info before showing it
                EvaluationInfoDialog dlg = new EvaluationInfoDialog(license);
                dlg.ProductName = "Enigma RulesEngine";
                dlg.PurchaseURL = "http://www.vendor.example";
                if (license.ShowEvaluationInfoDialog(dlg) == false)
                {
                    Close();
                }
            }
        }

        /// <summary>
        /// CalculateSaveMenuEnabled
        /// Calculates the enabeling of the save menu item. The save menu item should be enabled
        /// when the security permissions has been set for the items that the user is editing and
        /// the document has been modified
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void CalculateSaveMenuEnabled(object sender, EventArgs e)
        {
            // Example: an open Rule with RulePermission Modify and IsModified true enables Save;
            // after a save clears IsModified it is disabled again, and with Read permission it
            // stays disabled whatever IsModified is.
            bool allowSave = false;

            // If Security Permissions have been set to Modify for the representing RepositoryItemType
            // The save should be enabled.
            if (CurrentRepositoryItem.Type == RepositoryItemType.ExecutionPlan
                && _securityPermissions.ExecutionPlanPermission == Config.SecurityConfigurationSection.SimplePermission.Modify)
            {
                allowSave = true;
            }
            else if (CurrentRepositoryItem.Type == RepositoryItemType.ReferenceAssembly
                     && _securityPermissions.ReferenceAssemblyPermission == Config.SecurityConfigurationSection.SimplePermission.Modify)
            {
                allowSave = true;
            }
            else if (CurrentRepositoryItem.Type == RepositoryItemType.RuleTemplate
                     && _securityPermissions.RuleTemplatePermission == Config.SecurityConfigurationSection.SimplePermission.Modify)
            {
                allowSave = true;
            }
            else if (CurrentRepositoryItem.Type == RepositoryItemType.Rule
                     && _securityPermissions.RulePermission == Config.SecurityConfigurationSection.SimplePermission.Modify)
            {
                allowSave = true;
            }

            // If security permissions allow the saving and the document has been modified
            // enable the save menu item.
            if (allowSave && this.IsModified)
            {
                SaveMenuEnabled = true;
            }
            else
            {
                SaveMenuEnabled = false;
            }
        }

        /// <summary>
        /// CalculateWindowTitle
        /// Update the Window title bar to reflect the current RepositoryItem being edited,
        /// and change in dirty flag.
        /// Format: Rule Editor - RepositoryItem.Name[*]
        /// Example: Rule Editor - Dummy_Rule*
        /// *: indicates the document has been modified during the current editing session
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void CalculateWindowTitle(object sender, EventArgs e)
        {
            // The asterisk marks unsaved changes, e.g. WorkflowTitle "a\b\R1" with IsModified true
            // gives "Rule Editor - R1*".
            string modifiedDirty = IsModified ? "*" : string.Empty;

            // An empty title, as before anything has been opened, is shown as "unsaved".
            if (string.IsNullOrEmpty(WorkflowTitle))
            {
                this.WindowTitle = string.Format("{0} - {1}{2}",
                                                 "Rule Editor", "unsaved", 
                                                 modifiedDirty);
            }
            else
            {
                // Path.GetFileName drops the category prefix that EditWorkflow puts in front of
                // rule names.
                this.WindowTitle = string.Format("{0} - {1}{2}",
                                                 "Rule Editor", Path.GetFileName(WorkflowTitle),
                                                 modifiedDirty);
            }
        }

        /// <summary>
        /// Runs whenever CurrentRepositoryItem changes: the RulesContainer category is shown only
        /// while the execution plan is open.
        /// </summary>
        public void ShowHideExecutionPlanActivity(object sender, EventArgs e)
        {
            if (CurrentRepositoryItem.Type != RepositoryItemType.ExecutionPlan)
            {
                if (_enigmaToolboxCategory != null && _toolboxControl.Categories.Contains(_enigmaToolboxCategory))
                {
                    _toolboxControl.Categories.Remove(_enigmaToolboxCategory);
                    // RulesContainer is removed from the loaded set so the category can be rebuilt
                    // later; CreateToolboxCategory skips types already in that set and would
                    // otherwise produce an empty category.
                    _loadedToolboxActivities.Remove(typeof(RulesContainer));
                    // Nulled so opening the plan again creates a fresh category.
                    _enigmaToolboxCategory = null;
                }
            }
            else
            {
                if (_enigmaToolboxCategory == null)
                {
                    List<Type> activities = new List<Type>();
                    activities.Add(typeof(RulesContainer));
                    _enigmaToolboxCategory = CreateToolboxCategory("Enigma.RulesEngine", activities, true);
                }
                if (!_toolboxControl.Categories.Contains(_enigmaToolboxCategory))
                {
                    // Placed at the top so it appears above the configured categories.
                    this.AddCategoryToTopOfToolbox(_enigmaToolboxCategory);
                }
            }
        }

        /// <summary>
        /// Attached only by WireUpFormDependencyProperties; it counts changes of
        /// TestAddValueChanged.
        /// </summary>
        public void TestAddValueChangedCallback(object sender, EventArgs e)
        {
            // if '_testDepencencyChanged' is initialized back to 0 then calculateWindowTitleCallback, calculateSaveMenuEnabledCallback and executionPlanCallback
            // have NOT been wired up properly
            _testDepencencyChanged++;
        }

        private bool IsDependencyPropertiesInitialized()
        {
            // Reset before the probe so only a callback fired by this call can make the count
            // non-zero.
            _testDepencencyChanged = 0;

            if (TestAddValueChanged == null)
            {
                TestAddValueChanged = "";
            }
            // The probe appends one character per call, so the string is reset once it passes 100
            // characters to keep it short.
            if (TestAddValueChanged.Length > 100)
            {
                TestAddValueChanged = "";
            }

            // The appended character always changes the value, so an attached value-changed
            // callback always fires here.
            TestAddValueChanged += "1";
            return (_testDepencencyChanged != 0);
        }

        /// <summary>
        /// Called from Window_Loaded, InitializeDesigner and menuAddRuleFromTemplate.
        /// AddValueChanged adds a handler each time it is called, so the probe keeps the handlers
        /// from being attached more than once.
        /// </summary>
        private void WireUpFormDependencyProperties()
        {
            if (!IsDependencyPropertiesInitialized())
            {
                // IsModified and WorkflowTitle both feed the window title.
                DependencyPropertyDescriptor dpdIsModified = DependencyPropertyDescriptor.FromProperty(MainWindow.IsModifiedProperty, typeof(MainWindow));
                dpdIsModified.AddValueChanged(this, this.CalculateWindowTitle);

                DependencyPropertyDescriptor dpdWorkflowTitle = DependencyPropertyDescriptor.FromProperty(MainWindow.WorkflowTitleProperty, typeof(MainWindow));
                dpdWorkflowTitle.AddValueChanged(this, this.CalculateWindowTitle);

                // IsModified and CurrentRepositoryItem both feed the Save button state.
                var dpIsModified = DependencyPropertyDescriptor.FromProperty(MainWindow.IsModifiedProperty, this.GetType());
                dpIsModified.AddValueChanged(this, CalculateSaveMenuEnabled);

                var dpCurrRepItem = DependencyPropertyDescriptor.FromProperty(CurrentRepositoryItemProperty, this.GetType());
                dpCurrRepItem.AddValueChanged(this, CalculateSaveMenuEnabled);

                // A change of item also decides whether the execution-plan category is in the
                // toolbox.
                var dpCurrRepItem2 = DependencyPropertyDescriptor.FromProperty(CurrentRepositoryItemProperty, this.GetType());
                dpCurrRepItem2.AddValueChanged(this, ShowHideExecutionPlanActivity);

                // The probe's own handler is attached last, along with the others.
                var dpTestAddValueChanged = DependencyPropertyDescriptor.FromProperty(TestAddValueChangedProperty, this.GetType());
                dpTestAddValueChanged.AddValueChanged(this, TestAddValueChangedCallback);
            }
        }

        /// <summary>
        /// Saves the current workflow.
        /// </summary>
        private void SaveCurrentWorkflow()
        {
            // Saving without a repository does nothing.
            if (_repository != null)
            {
                // Flush first so Text holds the current model.
                _workflowDesigner.Flush();
                byte[] fileBytes;

                if (CurrentRepositoryItem.Type == RepositoryItemType.ExecutionPlan) 
                {
                    // For the execution plan, removing or renaming variables compared to the
                    // loaded plan only asks for confirmation, since rules and templates built on
                    // the old arguments may break.
                    if (_executionPlanHelper.RemovedOrRenamedVariables(this._workflowDesigner.Text))
                    {
                        MessageBoxResult answer = MessageBox.Show("Are you sure you want to update the execution plan? You have removed or renamed arguments! This may break existing rules and rule templates.", "Save?", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                        if (answer == MessageBoxResult.No)
                        {
                            return;
                        }  
                    }
                }
                else if (!_executionPlanHelper.MatchesArguments(this._workflowDesigner.Text))
                {
                    MessageBox.Show("Unable to save this " + CurrentRepositoryItem.Type.ToString() + " because the arguments do not match the execution plan.", "Cannot save", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // Stored as UTF-8 bytes of the XAML text; LoadXamlFile reads them back as UTF-8.
                fileBytes = Encoding.UTF8.GetBytes(_workflowDesigner.Text);
                _repository.UpdateItem(CurrentRepositoryItem, fileBytes);

                // The helper is reloaded so later argument checks compare against the plan just
                // saved.
                if (CurrentRepositoryItem.Type == RepositoryItemType.ExecutionPlan)
                {
                    // Refresh the execution plan after a save operation
                    _executionPlanHelper.LoadExecutionPlan(fileBytes);
                }

                // A Name changed in the property grid renames the item. Example: rule "a\R1" whose
                // activity is renamed to "R2" is renamed in the repository to "a\R2" with type and
                // category kept, and both CurrentRepositoryItem and the tree node get the new
                // name.
                string currentName = this.GetCurrentActivitysName();
                if (currentName != CurrentRepositoryItem.Name)
                {
                    RepositoryItem updated = new RepositoryItem();
                    updated.Type = CurrentRepositoryItem.Type;
                    updated.Category = CurrentRepositoryItem.Category;
                    updated.Name = currentName;
                    _repository.RenameItem(CurrentRepositoryItem, updated);
                    // Only the existing object's Name is changed; the dependency property is not
                    // reassigned, so its change handlers do not run and WorkflowTitle keeps the
                    // old name.
                    CurrentRepositoryItem.Name = currentName;
                    _currentRepositoryItemViewModel.Name = currentName;
                }

                // Cleared last so the title asterisk and the Save button update only after a
                // successful save.
                IsModified = false;
            }
        }

        /// <summary>
        /// Adds Save and Revert buttons to the designer's own bottom grid by walking a fixed path
        /// through its visual tree; the casts throw if that tree has a different shape.
        /// </summary>
        private void InsertSaveButtonInDesigner(UIElement workflowDesigner)
        {
            #region Added for easier save functionality

            // UIElement should be the Grid RuleEditor.WorkflowDesginerArea

            // Child0: Designer, Parent's: Column, ColumnSpan: grid design column 0, ColumnSpan 8
            Grid childWrapper = (Grid)workflowDesigner;

            // Child0: Grid Host, Parent: Designer
            DesignerView parentWrapper = (DesignerView)childWrapper.Children[0];

            // Child0: Grid Content: DesignerView
            Grid designerViewGrid = (Grid)parentWrapper.Content;

            // Child0: Grid Content, Parent: DesignerView
            Grid gridContent = (Grid)designerViewGrid.Children[1];

            // Create Host for Save Button
            StackPanel buttonHost = new StackPanel();
            // buttonHost gets no Grid.Column, so it lands in column 0, the column inserted below.
            buttonHost.Orientation = Orientation.Horizontal;

            // Push the existing content of Grid to the right by 1 column
            // This is the first element added to the Grid, the rest of the columns will align
            gridContent.ColumnDefinitions.Insert(0, new ColumnDefinition()
                                                    {
                                                        Width = new GridLength(1, GridUnitType.Auto)
                                                    });

            // Move the children to the next column to make space for the button host
            foreach (UIElement child in gridContent.Children)
            {
                // Example: a child in column 2 with span 1 moves to column 3; a child in column 0
                // spanning 3 columns keeps its column and grows to span 4, covering the new column
                // as well.
                int gridColumn = (int)child.GetValue(Grid.ColumnProperty);
                int gridColumnSpan = (int)child.GetValue(Grid.ColumnSpanProperty);

                if (gridColumnSpan < 2)
                {
                    // Child is not spanning, so move the item over to the next column
                    child.SetValue(Grid.ColumnProperty, gridColumn + 1);
                }
                else
                {
                    // Child spans multiple columns, so over lengthen the Column Span by 1
                    child.SetValue(Grid.ColumnSpanProperty, gridColumnSpan + 1);
                }
            }
            #endregion

            #region Save Button
            // The Save button has an image and a text label laid out side by side.
            Button saveChangesButton = new Button();
            saveChangesButton.Margin = new Thickness(3, 0, 3, 0);

            Image saveImage = new Image();
            Border imageHost = new Border();

            // Create display content container
            StackPanel imageTextContent = new StackPanel();
            imageTextContent.Orientation = Orientation.Horizontal;

            // Get Image from resource file
            BitmapImage savePngBitmap = new BitmapImage(new Uri(@"pack://application:,,,/RuleEditor;component/Resources/save.png"));

            // Create and populate the save button
            saveChangesButton.Content = imageTextContent;
            imageTextContent.Children.Add(imageHost);
            imageTextContent.Children.Add(new TextBlock() { Text = "Save", Margin = new Thickness(3, 0, 0, 0) });
            imageHost.Child = saveImage;

            // Border Properties
            imageHost.HorizontalAlignment = HorizontalAlignment.Center;
            imageHost.VerticalAlignment = VerticalAlignment.Center;

            // Image Properties
            saveImage.Width = savePngBitmap.PixelWidth;
            // The image is sized to the bitmap's pixel size.
            saveImage.Height = savePngBitmap.PixelHeight;
            saveImage.Source = savePngBitmap;

            // Button Properties
            saveChangesButton.VerticalAlignment = VerticalAlignment.Center;

            // Bind Controls
            Binding saveButtonEnabledBinding = new Binding("SaveMenuEnabled");
            // Binding to this window makes IsEnabled follow SaveMenuEnabled, which
            // CalculateSaveMenuEnabled keeps current.
            saveButtonEnabledBinding.Source = this;
            saveChangesButton.SetBinding(Button.IsEnabledProperty, saveButtonEnabledBinding);
            // Uses the same handler as the Save menu item.
            saveChangesButton.Click += new RoutedEventHandler(menuSave_Click);
            buttonHost.Children.Add(saveChangesButton);
            #endregion Save Button

            #region Revert Button
            // The Revert button is built the same way as the Save button.
            Button revertChangesButton = new Button();
            revertChangesButton.Margin = new Thickness(3, 0, 3, 0);

            Image revertImage = new Image();
            Border revertImageHost = new Border();

            // Create display content container
            StackPanel revertImageTextContent = new StackPanel();
            revertImageTextContent.Orientation = Orientation.Horizontal;

            // Get Image from resource file
            BitmapImage revertPngBitmap = new BitmapImage(new Uri(@"pack://application:,,,/RuleEditor;component/Resources/undo.png"));

            // Create and populate the revert button
            revertChangesButton.Content = revertImageTextContent;
            revertImageTextContent.Children.Add(revertImageHost);
            revertImageTextContent.Children.Add(new TextBlock() { Text = "Revert", Margin = new Thickness(3, 0, 0, 0) });
            revertImageHost.Child = revertImage;

            // Border Properties
            revertImageHost.HorizontalAlignment = HorizontalAlignment.Center;
            revertImageHost.VerticalAlignment = VerticalAlignment.Center;

            // Image Properties
            revertImage.Width = revertPngBitmap.PixelWidth;
            revertImage.Height = revertPngBitmap.PixelHeight;
            revertImage.Source = revertPngBitmap;

            // Button Properties
            revertChangesButton.VerticalAlignment = VerticalAlignment.Center;

            // Bind Controls
            Binding revertButtonEnabledBinding = new Binding("IsModified");
            // Revert is enabled whenever there are unsaved changes, without a permission check.
            revertButtonEnabledBinding.Source = this;
            revertChangesButton.SetBinding(Button.IsEnabledProperty, revertButtonEnabledBinding);
            // Reloads the item from the repository through menuRevert_Click.
            revertChangesButton.Click += new RoutedEventHandler(menuRevert_Click);
            buttonHost.Children.Add(revertChangesButton);
            #endregion Revert Button

            // Populate the opened up column with the Save Button Host
            gridContent.Children.Add(buttonHost);
        }

        /// <summary>
        /// Deletes a node from the repository: a category recurses into its children, including
        /// nested categories, and makes no repository call of its own; any other node is deleted by
        /// its type, category and name.
        /// </summary>
        private void RemoveRepositoryItem(RepositoryItemViewModel vm)
        {
            RepositoryItem item;

            if (vm.Type == ItemType.Category)
            {
                foreach (RepositoryItemViewModel child in vm.Children)
                {
                    this.RemoveRepositoryItem(child);
                }
            }
            else
            {
                item = new RepositoryItem()
                {
                    Type = vm.GetRepositoryItemType(),
                    Category = vm.GetCategory(),
                    Name = vm.Name
                };

                _repository.DeleteItem(item);
            }
        }

        /// <summary>
        /// Adds one Open-menu entry per configured repository, with the configuration element
        /// stored in Tag for the click handler.
        /// </summary>
        private void InsertRepositoryMenus()
        {
            if (_repositoriesConfig != null)
            {
                MenuItem repositoryMenu;

                foreach (Config.RepositoryElement element in _repositoriesConfig.Repositories)
                {
                    repositoryMenu = new MenuItem();
                    repositoryMenu.Header = element.Name;
                    repositoryMenu.Click += new RoutedEventHandler(menuOpenPreconfiguredRepository_Click);
                    repositoryMenu.Tag = element;

                    menuOpen.Items.Add(repositoryMenu);
                }
            }

            // If the separator is the last item, no configured repositories follow it and it is
            // collapsed; e.g. with no repositories configured the menu ends at the separator.
            if (menuOpen.Items.IndexOf(ConfigRepositorySeparator) == menuOpen.Items.Count - 1)
            {
                ConfigRepositorySeparator.Visibility = Visibility.Collapsed;
            }
        }

        private void menuOpenPreconfiguredRepository_Click(object sender, RoutedEventArgs e)
        {
            // The element was stored in Tag by InsertRepositoryMenus.
            MenuItem menu = (MenuItem)sender;
            Config.RepositoryElement element = (Config.RepositoryElement)menu.Tag;

            OpenPreconfiguredRepository(element);
        }

        /// <summary>
        /// Opens a repository described in configuration after the unsaved-changes check and
        /// unloading the current one.
        /// </summary>
        private void OpenPreconfiguredRepository(Config.RepositoryElement config)
        {
            if (!IsCloseAllowed())
            {
                return;
            }

            if (_repository != null)
            {
                this.UnloadRepository();
            }

            Type repositoryType;

            // "Zipfile" and "Filesystem" map to the built-in repositories; any other value is
            // treated as a type name for Type.GetType, which needs an assembly-qualified name for
            // types outside this assembly.
            switch (config.Type)
            {
                case "Zipfile":
                    repositoryType = typeof(ZipfileRuleRepository);
                    break;
                case "Filesystem":
                    repositoryType = typeof(FilesystemRuleRepository);
                    break;
                default:
                    repositoryType = System.Type.GetType(config.Type);
                    break;
            }

            // The repository type needs a public constructor taking one string, which receives the
            // configured Connection value.
            ConstructorInfo ci = repositoryType.GetConstructor(new Type[] { typeof(string) });
            IRuleRepository repository = (IRuleRepository) ci.Invoke(new object[] { config.Connection });
            LoadRepository(repository);
        }

        /// <summary>
        /// Opens the first configured repository whose name equals Default; nothing happens if
        /// there is no config, no default, or no matching name.
        /// </summary>
        private void OpenDefaultRepository()
        {
            if (_repositoriesConfig == null)
            {
                return;
            }

            if (String.IsNullOrEmpty(_repositoriesConfig.Default))
            {
                return;
            }

            foreach (Config.RepositoryElement element in _repositoriesConfig.Repositories)
            {
                if (element.Name == _repositoriesConfig.Default)
                {
                    this.OpenPreconfiguredRepository(element);
                    return;
                }
            }
        }

        /// <summary>
        /// Hides menus and tree sections according to the security section; called at startup and
        /// again on each repository load and item open.
        /// </summary>
        private void ApplySecurity()
        {
            if (!_securityPermissions.CreateNewRepositoryPermission)
            {
                menuNew.Visibility = Visibility.Collapsed;
            }

            if (!_securityPermissions.OpenExistingRepositoryPermission)
            {
                if (_repositoriesConfig != null)
                {
                    // Example: when opening is not permitted and only the default repository is
                    // configured, the whole Open menu is hidden; with more repositories, only the
                    // browse entries and the separator are hidden, so the configured ones remain
                    // selectable.
                    if (_repositoriesConfig.Repositories.Count == 0 || (_repositoriesConfig.Repositories.Count == 1 && _repositoriesConfig.Repositories[0].Name == _repositoriesConfig.Default))
                    {
                        menuOpen.Visibility = Visibility.Collapsed;
                    }
                    else
                    {
                        menuOpenFilesystemRepository.Visibility = Visibility.Collapsed;
                        menuOpenZipfileRepository.Visibility = Visibility.Collapsed;
                        ConfigRepositorySeparator.Visibility = Visibility.Collapsed;
                    }
                }
                else
                {
                    menuOpenFilesystemRepository.Visibility = Visibility.Collapsed;
                    menuOpenZipfileRepository.Visibility = Visibility.Collapsed;
                    ConfigRepositorySeparator.Visibility = Visibility.Collapsed;
                }
            }

            if (_securityPermissions.ReferenceAssemblyPermission != Config.SecurityConfigurationSection.SimplePermission.Modify)
            {
                menuAddReference.Visibility = Visibility.Collapsed;
            }

            // Adding a rule from a template needs Modify on both templates and rules, so either
            // check can hide it.
            if (_securityPermissions.RuleTemplatePermission != Config.SecurityConfigurationSection.SimplePermission.Modify)
            {
                menuAddTemplate.Visibility = Visibility.Collapsed;
                menuAddRuleFromTemplate.Visibility = Visibility.Collapsed;
            }

            if (_securityPermissions.RulePermission != Config.SecurityConfigurationSection.SimplePermission.Modify)
            {
                menuAddRuleFromTemplate.Visibility = Visibility.Collapsed;
                menuAddEmptyRule.Visibility = Visibility.Collapsed;
            }

            // _rvm is null before a repository is loaded; LoadRepository calls this before binding
            // the tree so the Show flags apply to the first display.
            if (_rvm != null)
            {
                _rvm.ShowExecutionPlan = _securityPermissions.ExecutionPlanPermission != Config.SecurityConfigurationSection.SimplePermission.Hide;
                _rvm.ShowReferenceAssemblies = _securityPermissions.ReferenceAssemblyPermission != Config.SecurityConfigurationSection.SimplePermission.Hide;
                _rvm.ShowRuleTemplates = _securityPermissions.RuleTemplatePermission != Config.SecurityConfigurationSection.SimplePermission.Hide;
                _rvm.ShowRules = _securityPermissions.RulePermission != Config.SecurityConfigurationSection.SimplePermission.Hide;
            }
        }

        /// <summary>
        /// Reads the Name property of the designer's root model item, which is the
        /// ActivityBuilder's name.
        /// </summary>
        public string GetCurrentActivitysName()
        {
            ModelService modelService = _workflowDesigner.Context.Services.GetService<ModelService>();
            return modelService.Root.Properties["Name"].ComputedValue.ToString();
        }

        #region Repository

        /// <summary>
        /// Linear scan of the repository's items of the same type, matching on both Category and
        /// Name.
        /// </summary>
        private bool RepositoryItemExists(RepositoryItem item)
        {
            IEnumerable<RepositoryItem> items = _repository.ListByType(item.Type);

            foreach (RepositoryItem it in items)
            {
                if (it.Category == item.Category && it.Name == item.Name)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Loads every reference assembly stored in the repository and adds its activities to the
        /// toolbox.
        /// </summary>
        private void LoadAssembliesFromRepository()
        {
            if (_repository == null)
            {
                return;
            }

            IEnumerable<RepositoryItem> items = _repository.ListByType(RepositoryItemType.ReferenceAssembly);

            foreach (RepositoryItem item in items)
            {
                byte[] fileBytes = _repository.GetContents(item);

                Assembly assemblyToAdd = LoadReferenceAssembly(fileBytes);
                AddReferencedActivitiesToToolbox(assemblyToAdd);
            }
        }

        /// <summary>
        /// Returns a loaded assembly for the bytes, loading it from a temporary file only the first
        /// time identical bytes are seen.
        /// </summary>
        private Assembly LoadReferenceAssembly(byte[] contents)
        {
            Assembly assembly;

            // Keyed by the whole contents, so only identical binaries share a loaded assembly
            string contentsKey = Convert.ToBase64String(contents);

            if (_allReferencedAssemblies.ContainsKey(contentsKey))
            {
                assembly = _allReferencedAssemblies[contentsKey];
            }
            else
            {
                // Delete exceptions are ignored, since the file may still be locked by the loaded
                // assembly.
                TemporaryFile tf = new TemporaryFile();
                tf.IgnoreDeleteExceptions = true;
                _tempFiles.Add(tf);

                File.WriteAllBytes(tf.FilePath, contents);
                // LoadFrom loads from the temporary path; the assembly cannot be unloaded from the
                // AppDomain later.
                assembly = Assembly.LoadFrom(tf.FilePath);

                _allReferencedAssemblies.Add(contentsKey, assembly);
            }

            // Added to the current repository's list on every call, even when the assembly came
            // from the cache.
            _referencedAssemblies.Add(assembly);
            return assembly;
        }

        /// <summary>
        /// Matches on the exact full name, including version, culture and public key token;
        /// returning null leaves the lookup to fail as it normally would.
        /// </summary>
        private Assembly RepositoryAssemblyResolver(Object sender, ResolveEventArgs args)
        {
            foreach (Assembly asm in _referencedAssemblies)
            {
                if (asm.FullName == args.Name)
                {
                    return asm;
                }
            }

            return null;
        }

        #endregion

        #region Editing

        /// <summary>
        /// Publishes the expression editor into the current designer's context, so it must run
        /// after a new designer exists; InitializeDesigner calls it.
        /// </summary>
        private void CreateEditorService()
        {
            if (menuIntellisense.IsChecked)
            {
                _expressionEditor = ExpressionEditor.BuildEditorService();

                if (_expressionEditor != null)
                {
                    _workflowDesigner.Context.Services.Publish<IExpressionEditorService>(_expressionEditor);
                }
            }
        }

        /// <summary>
        /// Returns the XAML bytes of an ActivityBuilder that has a name and nothing else.
        /// </summary>
        private byte[] CreateEmptyActivityBuilder(string name)
        {
            ActivityBuilder builder = new ActivityBuilder() {Name = name};

            return SerializeActivityBuilder(builder);
        }

        /// <summary>
        /// A throwaway designer serializes the builder: Load then Flush fills its Text with XAML,
        /// which is written through a StreamWriter, UTF-8 without byte-order mark by default, and
        /// copied out before the streams are disposed.
        /// </summary>
        private byte[] SerializeActivityBuilder(ActivityBuilder builder)
        {
            WorkflowDesigner designer = new WorkflowDesigner();

            designer.Load(builder);
            designer.Flush();

            string serialize = designer.Text;

            using (MemoryStream output = new MemoryStream())
            using (TextWriter tw = new StreamWriter(output))
            {
                tw.Write(serialize);
                tw.Flush();

                return output.ToArray();
            }
        }

        /// <summary>
        /// Same serialization as SerializeActivityBuilder, for a builder named "Execution Plan"
        /// whose implementation is an empty RulesContainer.
        /// </summary>
        private byte[] CreateExecutionTemplate()
        {
            WorkflowDesigner designer = new WorkflowDesigner();
            string serialize;
            
            ActivityBuilder builder = new ActivityBuilder() {Name = "Execution Plan"};
            builder.Implementation = new RulesContainer();

            designer.Load(builder);
            designer.Flush();

            serialize = designer.Text;

            using (MemoryStream output = new MemoryStream())
            using (TextWriter tw = new StreamWriter(output))
            {
                tw.Write(serialize);
                tw.Flush();

               return output.ToArray();
            }

        }

        #endregion

        /// <summary>
        /// Opens the first execution plan among the tree's top-level nodes.
        /// </summary>
        private void EditWorkflowExecutionPlan()
        {
            foreach (RepositoryItemViewModel vm in _rvm.Children())
            {
                if (vm.Type == ItemType.ExecutionPlan)
                {
                    EditWorkflow(vm);
                    break;
                }
            }
        }

        /// <summary>
        /// Opens a tree item in a fresh designer.
        /// </summary>
        private void EditWorkflow(RepositoryItemViewModel item)
        {
            // Read before the designer is reset, so a failing repository read leaves the previous
            // designer in place.
            string xamlFile = LoadXamlFile(item);

            InitializeDesigner();

            ActivityBuilder builder = XamlServices.Load(ActivityXamlServices.CreateBuilderReader(new XamlXmlReader(new StringReader(xamlFile)))) as ActivityBuilder;

            // Rules and templates get the execution plan's arguments filled into their builder
            // before it is loaded.
            if (item.Type != ItemType.ExecutionPlan)
            {
                _executionPlanHelper.PopulateArguments(builder);
            }

            _workflowDesigner.Load(builder);

            // The buttons are injected on every open because each open creates a new designer
            // view.
            this.InsertSaveButtonInDesigner(_workflowDesigner.View);

            // Rules get their category path in the title, e.g. Path.Combine("a", "R1") gives
            // "a\R1", which CalculateWindowTitle shortens to "R1".
            if (item.Type == ItemType.Rule)
            {
                WorkflowTitle = Path.Combine(item.GetCategory(), item.Name);
            }
            else
            {
                WorkflowTitle = item.Name;
            }

            _currentRepositoryItemViewModel = item;
            // Assigning a new object fires the CurrentRepositoryItem handlers, which recompute the
            // Save state and show or hide the execution-plan category.
            CurrentRepositoryItem = new RepositoryItem()
                                        {
                                            Type = item.GetRepositoryItemType(),
                                            Category = item.GetCategory(),
                                            Name = item.Name,
                                        };

            ApplySecurity();
            // Cleared after loading so the newly opened item starts unmodified.
            IsModified = false;

            // Runs after the execution-plan category is settled, so types already in the toolbox
            // are left out of "Auto".
            this.AutoAddActivitiesToToolbox();
        }

        /// <summary>
        /// Detaches the model-changed handler, disposes the expression editor and empties the
        /// designer and property hosts.
        /// </summary>
        private void UnloadDesigner()
        {
            if (_workflowDesigner != null)
            {
                _workflowDesigner.ModelChanged -= new EventHandler(Designer_ModelChanged); 

                if (_expressionEditor != null)
                {
                    MethodInfo dispose = _expressionEditor.GetType().GetMethod("Dispose");
                    if (dispose != null)
                    {
                        dispose.Invoke(_expressionEditor, null);
                    }
                    _expressionEditor = null;
                }
            }

            designerArea.Child = null;
            propertiesArea.Child = null;

            _workflowDesigner = null;
        }

        /// <summary>
        /// Creates a new designer, shows its view and property inspector, and hooks it into
        /// validation and change tracking.
        /// </summary>
        private void InitializeDesigner()
        {
            if (_workflowDesigner != null)
            {
                UnloadDesigner();
            }
            
            _workflowDesigner = new WorkflowDesigner();

            designerArea.Child = _workflowDesigner.View;
            propertiesArea.Child = _workflowDesigner.PropertyInspectorView;

            _workflowDesigner.ModelChanged += new EventHandler(Designer_ModelChanged);

            // Validation errors from this designer go to messageListBox.
            _workflowDesigner.Context.Services.Publish<System.Activities.Presentation.Validation.IValidationErrorService>(_errorService);

            CreateEditorService();
            WireUpFormDependencyProperties();
        }

        /// <summary>
        /// Prompts only when there are unsaved changes; the answer Yes allows the close and No
        /// refuses it.
        /// </summary>
        private bool IsCloseAllowed()
        {
            bool close = true;
            if (this.IsModified)
            {
                if (MessageBox.Show(this, "Are you sure you want to lose unsaved changes?", "Unsaved Changes", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.No)
                {
                    close = false;
                }
            }

            return close;
        }

        /// <summary>
        /// Reads an item's bytes from the repository and returns them as text.
        /// </summary>
        private string LoadXamlFile(RepositoryItemViewModel item)
        {
            byte[] fileBytes = null;

            try
            {
                fileBytes = _repository.GetContents(new RepositoryItem()
                {
                    Type = item.GetRepositoryItemType(),
                    Category = item.GetCategory(),
                    Name = item.Name,
                });
            }
            catch (Exception ex)
            {
                // Logs the failure type and message, then rethrows so the caller aborts.
                Console.WriteLine("LoadXamlFile exception: {0}:{1}", ex.GetType(), ex.Message);
                throw;
            }

            // Decoded as UTF-8, or as the byte-order mark says
            using (StreamReader reader = new StreamReader(new MemoryStream(fileBytes)))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Makes the repository current and loads everything derived from it.
        /// </summary>
        private void LoadRepository(IRuleRepository repository)
        {
            // Set first because LoadAssembliesFromRepository reads _repository.
            _repository = repository;

            LoadAssembliesFromRepository();

            _rvm = new RepositoryViewModel(_repository);

            ApplySecurity();

            treeView.ItemsSource = _rvm.Children();

            // Get the execution plan
            byte[] executionPlan = _repository.GetContents(new RepositoryItem() { Type = RepositoryItemType.ExecutionPlan });
            _executionPlanHelper.LoadExecutionPlan(executionPlan);
        }

        /// <summary>
        /// Removes the current repository's referenced categories from the toolbox and forgets
        /// their types. The assembly cache and temporary files are kept, so reopening a repository
        /// with identical assemblies reuses them.
        /// </summary>
        private void UnloadRepository()
        {
            if (_repository == null)
            {
                return;
            }

            foreach(ToolboxCategory cat in _referencedCategories.Values)
            {
                foreach (ToolboxItemWrapper item in cat.Tools)
                {
                    if (_loadedToolboxActivities.Contains(item.Type))
                    {
                        _loadedToolboxActivities.Remove(item.Type);
                    }
                }

                _toolboxControl.Categories.Remove(cat);
            }

            _referencedCategories.Clear();
            _referencedAssemblies.Clear();

            // The designer is closed as well, since it may show an item from this repository.
            this.UnloadDesigner();
        }

        /// <summary>
        /// Removes from the toolbox every item whose type comes from the assembly loaded for this
        /// item's current bytes; does nothing if those bytes were never loaded.
        /// </summary>
        private void UnloadRefenceAssembly(RepositoryItem item)
        {
            byte[] fileBytes = _repository.GetContents(item);

            string contentsKey = Convert.ToBase64String(fileBytes);

            if (!_allReferencedAssemblies.ContainsKey(contentsKey))
            {
                return;
            }

            Assembly assembly = _allReferencedAssemblies[contentsKey];

            // Both loops run backwards because items and categories are removed while they are
            // indexed.
            for (int categoryIndex = _referencedCategories.Count - 1; categoryIndex >= 0; categoryIndex--)
            {
                ToolboxCategory cat = _referencedCategories.ElementAt(categoryIndex).Value;
                string catKey = _referencedCategories.ElementAt(categoryIndex).Key;
                for (int toolIndex = cat.Tools.Count - 1; toolIndex >= 0; toolIndex--)
                {
                    ToolboxItemWrapper tbItem = cat.Tools.ElementAt(toolIndex);
                    if (tbItem.Type.Assembly == assembly)
                    {
                        cat.Tools.Remove(tbItem);
                        _loadedToolboxActivities.Remove(tbItem.Type);
                    }
                }

                // A category left with no tools is removed from the toolbox and from
                // _referencedCategories.
                if (cat.Tools.Count == 0)
                {
                    _referencedCategories.Remove(catKey);
                    _toolboxControl.Categories.Remove(cat);
                }
            }
        }

        #region Toolbox

        /// <summary>
        /// Puts the Activity-derived types of a reference assembly into a toolbox category named
        /// after the assembly's simple name.
        /// </summary>
        private void AddReferencedActivitiesToToolbox(Assembly asm)
        {
            try
            {
                HashSet<Type> activities = new HashSet<Type>();
                if (asm != null)
                {
                    // One category per simple name, so a second assembly with the same name adds
                    // nothing.
                    if (_referencedCategories.ContainsKey(asm.GetName().Name))
                        return;

                    // GetTypes throws if some types cannot be loaded; the catch below shows that
                    // message instead.
                    Type[] asmTypes = asm.GetTypes();

                    Type activityType = typeof(Activity);
                    foreach (Type t in asmTypes)
                    {
                        if (activityType.IsAssignableFrom(t))
                        {
                            if (!activities.Contains(t))
                            {
                                activities.Add(t);
                            }
                        }
                    }
                }

                if (activities.Count > 0)
                {
                    // Marked as standard, so these types count as loaded and stay out of the
                    // "Auto" category.
                    ToolboxCategory tc = CreateToolboxCategory(asm.GetName().Name, activities.ToList(), true);

                    // The category is recorded even without a toolbox control, and CreateToolbox
                    // adds recorded categories.
                    if (_toolboxControl != null)
                    {
                        _toolboxControl.Categories.Add(tc);
                    }

                    _referencedCategories.Add(asm.GetName().Name, tc);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "Exception", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Builds an "Auto" category from the activity types used in the open workflow that the
        /// toolbox does not already offer.
        /// </summary>
        private void AutoAddActivitiesToToolbox()
        {
            ModelService modelService = _workflowDesigner.Context.Services.GetService<ModelService>();
            IEnumerable<ModelItem> activitiesOnDesigner = modelService.Find(modelService.Root, typeof(Activity));
            List<String> blackList = new List<string>(){ "Microsoft.VisualBasic.Activities", "System.Activities.Expressions" };

            HashSet<Type> autoAdd = new HashSet<Type>();
            foreach (ModelItem item in activitiesOnDesigner)
            {
                if (!_loadedToolboxActivities.Contains(item.ItemType))
                {
                    // Expression activity namespaces and the ForEach, ParallelForEach and Switch
                    // statement types are left out.
                    if (blackList.Contains(item.ItemType.Namespace)) continue;

                    if (item.ItemType.Namespace == "System.Activities.Statements")
                    {
                        if (item.ItemType.Name.StartsWith("ForEach") || item.ItemType.Name.StartsWith("ParallelForEach") || item.ItemType.Name.StartsWith("Switch"))
                        {
                            continue;
                        }
                    }

                    if (!autoAdd.Contains(item.ItemType))
                    {
                        autoAdd.Add(item.ItemType);
                    }
                }
            }

            // The previous "Auto" category is always removed, so it reflects only the workflow
            // just opened.
            RemoveAutoAddedToolboxCategory();

            if (autoAdd.Count > 0)
            {
                // Not marked as standard, so these types are not added to _loadedToolboxActivities
                // and are recomputed on the next open.
                ToolboxCategory tc = CreateToolboxCategory("Auto", autoAdd.ToList(), false);
                AddCategoryToTopOfToolbox(tc);
                _autoAddedCategory = tc;
            }
        }

        /// <summary>
        /// The collection is cleared and refilled so the given category ends up first.
        /// </summary>
        private void AddCategoryToTopOfToolbox(ToolboxCategory autoCat)
        {
            // Copy list and add Auto category to top
            List<ToolboxCategory> newList = new List<ToolboxCategory>();
            newList.Add(autoCat);
            newList.AddRange(_toolboxControl.Categories);

            // Reset the categories
            _toolboxControl.Categories.Clear();

            foreach (ToolboxCategory cat in newList)
            {
                _toolboxControl.Categories.Add(cat);
            }
        }

        /// <summary>
        /// Creates the toolbox by reading the App.config file.
        /// </summary>
        /// <returns></returns>
        private ToolboxControl CreateToolbox()
        {
            // Reuses the ToolboxControl already in toolboxArea, replacing its categories with the
            // configured ones followed by the recorded reference categories.
            ToolboxControl toolbox = (ToolboxControl)toolboxArea.Child;
            toolbox.Categories.Clear();

            ToolboxCategory category;

            foreach (Config.CategoryElement element in _toolboxConfig.Categories)
            {
                category = CreateToolboxCategory(element);
                toolbox.Categories.Add(category);
            }

            foreach (ToolboxCategory referenceActivities in _referencedCategories.Values)
            {
                toolbox.Categories.Add(referenceActivities);
            }

            return toolbox;
        }

        /// <summary>
        /// Builds a category from configuration: each entry's type is resolved with Type.GetType,
        /// shown under the configured display name and marked as loaded.
        /// </summary>
        private ToolboxCategory CreateToolboxCategory(Config.CategoryElement category)
        {
            ToolboxCategory cat = new ToolboxCategory(category.Name);

            Type t;
            ToolboxItemWrapper tw;

            foreach (Config.ActivitiesElement activity in category.Activities)
            {
                t = Type.GetType(activity.Type);
                tw = new ToolboxItemWrapper(t.FullName, t.Assembly.FullName, null, activity.Name);

                cat.Add(tw);

                _loadedToolboxActivities.Add(t);
            }

            return cat;
        }

        /// <summary>
        /// Builds a category from types, skipping any already loaded; isStandardActivity decides
        /// whether the added types are marked as loaded.
        /// </summary>
        private ToolboxCategory CreateToolboxCategory(string categoryName, List<Type> activities, bool isStandardActivity)
        {
            ToolboxCategory cat = new ToolboxCategory(categoryName);

            string name;
            String[] splitNames;
            ToolboxItemWrapper tw;
            string genericArgs;

            foreach (Type t in activities)
            {
                if (!_loadedToolboxActivities.Contains(t))
                {
                    // A generic type name carries a backtick and arity, e.g.
                    // "ForEachWithBodyFactory`1", which splits into two parts.
                    splitNames = t.Name.Split('`');

                    if (splitNames.Length == 1)
                    {
                        name = t.Name;
                    }
                    else
                    {
                        genericArgs = "";
                        try
                        {
                            // Generic argument names are joined with commas; e.g. an open type
                            // with parameter T gives "ForEachWithBodyFactory<T>", and a closed one
                            // over Int32 gives "Name<Int32>".
                            foreach (Type ga in t.GetGenericArguments())
                            {
                                if (genericArgs != "")
                                {
                                    genericArgs += ", ";
                                }
                                genericArgs += ga.Name;
                            }
                        }
                        catch
                        {
                            // If the arguments cannot be read, "T" is used as a placeholder.
                            genericArgs = "T";
                        }

                        name = String.Format("{0}<{1}>", splitNames[0], genericArgs);
                    }

                    // The body-factory variants are listed under the plain ForEach and
                    // ParallelForEach names.
                    if (name == "ForEachWithBodyFactory<T>")
                    {
                        name = "ForEach<T>";
                    }
                    if (name == "ParallelForEachWithBodyFactory<T>")
                    {
                        name = "ParallelForEach<T>";
                    }

                    tw = new ToolboxItemWrapper(t.FullName, t.Assembly.FullName, null, name);
                    cat.Add(tw);

                    if (isStandardActivity)
                        _loadedToolboxActivities.Add(t);
                }
            }

            return cat;
        }

        /// <summary>
        /// Removes the "Auto" category, if any, and forgets it.
        /// </summary>
        private void RemoveAutoAddedToolboxCategory()
        {
            if (_autoAddedCategory != null)
            {
                _toolboxControl.Categories.Remove(_autoAddedCategory);
                _autoAddedCategory = null;
            }
        }

        #endregion
    }
}
