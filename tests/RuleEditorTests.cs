/*
 * Checks the rule editor's repository tree and its configuration defaults against a filesystem
 * repository in a fresh folder. Each test gets a new instance, so the constructor's plan is stored
 * before the test body runs. Tests set the view model's show flags, read Children() and compare
 * node names, types and categories. The configuration tests read sections through GetSection, and
 * the add-in test swaps the process's working directory and restores it in a finally block.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Enigma.RulesEngine;
using RuleEditor;
using RuleEditor.Config;
using Xunit;

namespace Enigma.RulesEngine.Tests
{
    public class RuleEditorTests : TestDirectory
    {
        private readonly FilesystemRuleRepository _repository;

        public RuleEditorTests()
        {
            _repository = new FilesystemRuleRepository(BaseDirectory);
            // Every test starts with a plan stored with empty contents. That is why "Execution
            // Plan" appears in each tree and why adding a second plan at the end of the removal
            // test throws.
            _repository.AddItem(new RepositoryItem { Type = RepositoryItemType.ExecutionPlan }, new byte[0]);
        }

        private void AddRule(string category, string name)
        {
            _repository.AddItem(new RepositoryItem { Type = RepositoryItemType.Rule, Category = category, Name = name }, new byte[0]);
        }

        private static RepositoryViewModel ShowAll(RepositoryViewModel viewModel)
        {
            // The chained assignment turns on all four groups; a new view model starts with none
            // shown, as the show-flag test checks first.
            viewModel.ShowReferenceAssemblies = viewModel.ShowRuleTemplates = viewModel.ShowExecutionPlan = viewModel.ShowRules = true;
            return viewModel;
        }

        private static string[] Names(System.Collections.Generic.IEnumerable<RepositoryItemViewModel> items)
        {
            return items.Select(item => item.Name).ToArray();
        }

        [Fact]
        public void OpeningARepositoryShowsItsPartsInTreeOrder()
        {
            _repository.AddItem(new RepositoryItem { Type = RepositoryItemType.ReferenceAssembly, Name = "Lib.dll" }, new byte[0]);
            _repository.AddItem(new RepositoryItem { Type = RepositoryItemType.RuleTemplate, Name = "Tpl" }, new byte[0]);
            AddRule("", "Zeta");
            AddRule("", "Alpha");
            AddRule("A", "InA");
            AddRule(Path.Combine("A", "B"), "InB");

            RepositoryViewModel viewModel = ShowAll(new RepositoryViewModel(_repository));

            // Fixed groups come first, then root rules sorted by name (Alpha before Zeta although
            // Zeta was added first), then folders, with each category path segment becoming its
            // own folder.
            Assert.Equal(new[] { "Assemblies", "Templates", "Execution Plan", "Alpha", "Zeta", "A" }, Names(viewModel.Children()));
            RepositoryItemViewModel folderA = viewModel.Children().Last();
            Assert.Equal(new[] { "InA", "B" }, Names(folderA.Children));
            // Children[1] is folder B, whose single child is the rule InB two levels down.
            RepositoryItemViewModel ruleB = folderA.Children[1].Children.Single();
            Assert.Equal(ItemType.Rule, ruleB.Type);
            // A node's category is rebuilt from its folder chain with the platform separator, and
            // a root rule (index 3, Alpha) reports the empty string.
            Assert.Equal(Path.Combine("A", "B"), ruleB.GetCategory());
            Assert.Equal("", viewModel.Children()[3].GetCategory());
        }

        [Fact]
        public void EachShowFlagHidesItsPart()
        {
            _repository.AddItem(new RepositoryItem { Type = RepositoryItemType.ReferenceAssembly, Name = "Lib.dll" }, new byte[0]);
            _repository.AddItem(new RepositoryItem { Type = RepositoryItemType.RuleTemplate, Name = "Tpl" }, new byte[0]);
            AddRule("A", "InA");
            RepositoryViewModel viewModel = new RepositoryViewModel(_repository);

            // With every flag off nothing shows, even though an assembly, a template, a rule and
            // the plan all exist.
            Assert.Empty(viewModel.Children());
            viewModel.ShowReferenceAssemblies = true;
            Assert.Equal(new[] { "Assemblies" }, Names(viewModel.Children()));
            viewModel.ShowReferenceAssemblies = false;
            viewModel.ShowRuleTemplates = true;
            Assert.Equal(new[] { "Templates" }, Names(viewModel.Children()));
            viewModel.ShowRuleTemplates = false;
            viewModel.ShowExecutionPlan = true;
            Assert.Equal(new[] { "Execution Plan" }, Names(viewModel.Children()));
            viewModel.ShowExecutionPlan = false;
            viewModel.ShowRules = true;
            // Rules show through their top folder only; the plan stays hidden because its own flag
            // is off again.
            Assert.Equal(new[] { "A" }, Names(viewModel.Children()));
        }

        [Fact]
        public void AddingARuleCreatesItsFoldersAndRemovingTheLastOneDropsThem()
        {
            AddRule("Keep", "Kept");
            RepositoryViewModel viewModel = ShowAll(new RepositoryViewModel(_repository));
            // No assemblies or templates exist yet, so their groups are absent rather than shown
            // empty.
            Assert.Equal(new[] { "Execution Plan", "Keep" }, Names(viewModel.Children()));

            // The view model's AddItem takes no contents and returns the new node; the X/Y
            // category creates both folders.
            RepositoryItemViewModel added = viewModel.AddItem(new RepositoryItem { Type = RepositoryItemType.Rule, Category = Path.Combine("X", "Y"), Name = "New" });
            viewModel.AddItem(new RepositoryItem { Type = RepositoryItemType.RuleTemplate, Name = "Tpl" });

            Assert.Equal(new[] { "Templates", "Execution Plan", "Keep", "X" }, Names(viewModel.Children()));
            Assert.Equal(Path.Combine("X", "Y"), added.GetCategory());
            Assert.Equal(new[] { "New" }, Names(viewModel.Children().Last().Children.Single().Children));

            // Removing the only rule under X/Y drops both emptied folders, while Keep, which still
            // holds a rule, stays.
            viewModel.RemoveItem(added);

            Assert.Equal(new[] { "Templates", "Execution Plan", "Keep" }, Names(viewModel.Children()));
            // The tree already holds the constructor's plan, so a second one is refused.
            Assert.Throws<InvalidOperationException>(() => viewModel.AddItem(new RepositoryItem { Type = RepositoryItemType.ExecutionPlan }));
        }

        [Fact]
        public void ReadsThePreconfiguredRepositories()
        {
            RepositoriesConfigurationSection section = RepositoriesConfigurationSection.GetSection();

            // Expected values come from the repositories section the test process reads: a default
            // named Local and two entries.
            Assert.Equal("Local", section.Default);
            Assert.Equal(2, section.Repositories.Count);
            RepositoryElement archive = section.Repositories["Archive"];
            Assert.Equal("Archive", archive.Name);
            Assert.Equal("Zipfile", archive.Type);
            Assert.Equal("rules.zip", archive.Connection);
            Assert.Equal("rules", section.Repositories[0].Connection);
            // Lookup by name ignores case and returns the same element, an unknown name gives null
            // rather than throwing, and index 0 reaches the first entry.
            Assert.Same(archive, section.Repositories["ARCHIVE"]);
            Assert.Null(section.Repositories["Missing"]);
        }

        [Fact]
        public void WithoutAToolboxSectionTheDefaultToolboxIsUsed()
        {
            ToolboxConfigurationSection section = ToolboxConfigurationSection.GetSection();

            // With no toolbox section the default holds these three categories in this order;
            // category lookup ignores case, as the last assertion shows.
            Assert.Equal(new[] { "Basic", "Collections", "Error Handling" }, section.Categories.Cast<CategoryElement>().Select(c => c.Name));
            Assert.NotNull(section.Categories["Basic"].Activities["Assign"]);
            Assert.Same(section.Categories["Basic"], section.Categories["basic"]);
        }

        [Fact]
        public void WithoutVisualStudioTheExpressionEditorAddInIsTakenFromTheWorkingDirectory()
        {
            // Puts a file under the add-in's file name in the temporary folder; as a copy of the
            // rules engine assembly it is expected to hold no type of the requested name.
            File.Copy(typeof(RuleSet).Assembly.Location, Path.Combine(BaseDirectory, "Microsoft.VisualStudio.Activities.Addin.dll"));
            string workingDirectory = Environment.CurrentDirectory;
            // The working directory is process-wide, so the finally block puts it back whatever
            // the assertions do.
            Environment.CurrentDirectory = BaseDirectory;
            try
            {
                MethodInfo typeResolver = typeof(ExpressionEditor).GetMethod("TypeResolver", BindingFlags.NonPublic | BindingFlags.Static);

                Assert.Null(Environment.GetEnvironmentVariable("VS100COMNTOOLS"));
                // TypeResolver is private and static, so it is called through reflection; given
                // the add-in's full type name it is expected to return null.
                Assert.Null(typeResolver.Invoke(null, new object[] { null, "Microsoft.VisualStudio.Activities.AddIn.ExpressionEditorService", false }));
            }
            finally
            {
                Environment.CurrentDirectory = workingDirectory;
            }
        }

        [Fact]
        public void WithoutASecuritySectionEverythingIsAllowed()
        {
            SecurityConfigurationSection section = SecurityConfigurationSection.GetSection();

            Assert.Equal(SecurityConfigurationSection.SimplePermission.Modify, section.ExecutionPlanPermission);
            Assert.Equal(SecurityConfigurationSection.SimplePermission.Modify, section.RuleTemplatePermission);
            Assert.Equal(SecurityConfigurationSection.SimplePermission.Modify, section.RulePermission);
            Assert.Equal(SecurityConfigurationSection.SimplePermission.Modify, section.ReferenceAssemblyPermission);
            Assert.True(section.CreateNewRepositoryPermission);
            Assert.True(section.OpenExistingRepositoryPermission);
        }
    }
}
