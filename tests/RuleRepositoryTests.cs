/*
 * Runs one set of contract tests against both repository kinds. The abstract base holds the shared
 * facts, and each subclass constructor assigns Repository, so xUnit runs every inherited test once
 * per subclass on a fresh folder. The subclasses then pin down where the two differ. The
 * filesystem repository overwrites a duplicate add and prunes emptied folders. The zip repository
 * rejects a duplicate add, creates a missing plan on update and refuses to delete or rename the
 * plan.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Enigma.RulesEngine;
using Xunit;

namespace Enigma.RulesEngine.Tests
{
    /// <summary>
    /// What both repositories do alike; each subclass runs these against its own repository.
    /// </summary>
    public abstract class RuleRepositoryTests : TestDirectory
    {
        /// <summary>
        /// The plan is keyed by its type alone, with no category or name, and is listed back with a
        /// null name.
        /// </summary>
        protected static readonly RepositoryItem Plan = new RepositoryItem { Type = RepositoryItemType.ExecutionPlan };
        /// <summary>
        /// Assigned in each subclass constructor, which runs after the base constructor has created
        /// BaseDirectory.
        /// </summary>
        protected IRuleRepository Repository;

        /// <summary>
        /// Builds a new key on each call. Lookups such as the one after the rename pass a fresh
        /// instance, so items are found by type, category and name, not by reference.
        /// </summary>
        protected static RepositoryItem Rule(string category, string name)
        {
            return new RepositoryItem { Type = RepositoryItemType.Rule, Category = category, Name = name };
        }

        protected static string Text(byte[] contents)
        {
            return Encoding.UTF8.GetString(contents);
        }

        [Fact]
        public void StoresListsReadsRenamesAndDeletesItems()
        {
            Repository.AddItem(Plan, Encoding.UTF8.GetBytes("plan"));
            Repository.AddItem(new RepositoryItem { Type = RepositoryItemType.RuleTemplate, Name = "Tpl" }, new byte[0]);
            Repository.AddItem(new RepositoryItem { Type = RepositoryItemType.ReferenceAssembly, Name = "Lib.dll" }, new byte[0]);
            Repository.AddItem(Rule("Sales", "Tax"), Encoding.UTF8.GetBytes("tax"));

            Assert.Null(Repository.ListByType(RepositoryItemType.ExecutionPlan).Single().Name);
            Assert.Equal("Tpl", Repository.ListByType(RepositoryItemType.RuleTemplate).Single().Name);
            Assert.Equal("Lib.dll", Repository.ListByType(RepositoryItemType.ReferenceAssembly).Single().Name);
            RepositoryItem rule = Repository.ListRules().Single();
            Assert.Equal("Sales", rule.Category);
            Assert.Equal("Tax", rule.Name);

            Repository.UpdateItem(rule, Encoding.UTF8.GetBytes("tax2"));
            Assert.Equal("tax2", Text(Repository.GetContents(rule)));

            // After the rename the contents are read through the new key Sales/Vat, and deleting
            // that rule leaves the plan's contents untouched.
            Repository.RenameItem(rule, Rule("Sales", "Vat"));
            Assert.Equal("tax2", Text(Repository.GetContents(Rule("Sales", "Vat"))));
            Assert.Equal("Vat", Repository.ListRules("Sales").Single().Name);

            Repository.DeleteItem(Rule("Sales", "Vat"));
            Assert.Empty(Repository.ListRules());
            Assert.Equal("plan", Text(Repository.GetContents(Plan)));
        }

        [Fact]
        public void ListsACategoryWithAndWithoutSubcategories()
        {
            Repository.AddItem(Rule("", "Top"), new byte[0]);
            Repository.AddItem(Rule("A", "One"), new byte[0]);
            Repository.AddItem(Rule(Path.Combine("A", "B"), "Two"), new byte[0]);
            // AB starts with the letter A but is a sibling, not a subcategory, so it must stay out
            // of A's listing even with subcategories on.
            Repository.AddItem(Rule("AB", "Other"), new byte[0]);

            // Without the flag only rules directly in A are listed; the empty category with the
            // flag off likewise gives only the root rule.
            Assert.Equal(new[] { "One" }, Repository.ListRules("A").Select(r => r.Name));
            // The sort makes the comparison independent of the order in which subcategories are
            // listed.
            Assert.Equal(new[] { "One", "Two" }, Repository.ListRules("A", true).Select(r => r.Name).OrderBy(n => n));
            Assert.Equal(new[] { "Top" }, Repository.ListRules("", false).Select(r => r.Name));
            Assert.Equal(new[] { "One", "Other", "Top", "Two" }, Repository.ListByType(RepositoryItemType.Rule).Select(r => r.Name).OrderBy(n => n));
            // A subcategory rule reports its full path from the base, joined with the platform
            // separator.
            Assert.Equal(Path.Combine("A", "B"), Repository.ListRules("A", true).Single(r => r.Name == "Two").Category);
        }

        [Fact]
        public void GetContentsOfManyKeepsTheOrderGiven()
        {
            Repository.AddItem(Rule("", "First"), Encoding.UTF8.GetBytes("1"));
            Repository.AddItem(Rule("", "Second"), Encoding.UTF8.GetBytes("2"));

            // Contents come back in the order of the keys passed, Second then First, not in the
            // order the items were added.
            Assert.Equal(new[] { "2", "1" }, Repository.GetContents(new[] { Rule("", "Second"), Rule("", "First") }).Select(Text));
        }

        [Fact]
        public void MissingItemsFail()
        {
            Repository.AddItem(Rule("", "First"), new byte[0]);

            Assert.Throws<FileNotFoundException>(() => Repository.UpdateItem(Rule("", "Missing"), new byte[0]));
            Assert.Throws<FileNotFoundException>(() => Repository.DeleteItem(Rule("", "Missing")));
            Assert.Throws<FileNotFoundException>(() => Repository.RenameItem(Rule("", "Missing"), Rule("", "Other")));
            Assert.Throws<FileNotFoundException>(() => Repository.GetContents(Rule("", "Missing")));
            // One missing key fails the whole batch read with the same exception.
            Assert.Throws<FileNotFoundException>(() => Repository.GetContents(new[] { Rule("", "First"), Rule("", "Missing") }));
        }
    }

    public class FilesystemRuleRepositoryTests : RuleRepositoryTests
    {
        public FilesystemRuleRepositoryTests()
        {
            Repository = new FilesystemRuleRepository(BaseDirectory);
        }

        [Fact]
        public void DeletingTheLastRuleRemovesEmptiedFoldersButNotTheBaseFolder()
        {
            Repository.AddItem(Rule(Path.Combine("A", "B"), "Only"), new byte[0]);

            // Removing the only rule in A/B empties B and then A, so both folders go, while the
            // base folder itself must survive.
            Repository.DeleteItem(Rule(Path.Combine("A", "B"), "Only"));

            Assert.False(Directory.Exists(Path.Combine(BaseDirectory, "A")));
            Assert.True(Directory.Exists(BaseDirectory));
        }

        [Fact]
        public void ABaseFolderGivenWithATrailingSeparatorListsAndKeepsItsRules()
        {
            // Replaces the constructor's repository with one whose base path ends in a separator.
            // The rule's category must still come out empty, and the base folder must stay after
            // the delete.
            Repository = new FilesystemRuleRepository(BaseDirectory + Path.DirectorySeparatorChar);
            Repository.AddItem(Rule("", "Top"), new byte[0]);

            Assert.Equal("", Repository.ListRules().Single().Category);
            Repository.DeleteItem(Rule("", "Top"));
            Assert.True(Directory.Exists(BaseDirectory));
        }

        [Fact]
        public void DeletingARuleKeepsFoldersThatStillHoldItems()
        {
            Repository.AddItem(Rule("A", "Keep"), new byte[0]);
            Repository.AddItem(Rule(Path.Combine("A", "B"), "Gone"), new byte[0]);

            // B held only Gone, so it goes; A still holds Keep and stays.
            Repository.DeleteItem(Rule(Path.Combine("A", "B"), "Gone"));

            Assert.False(Directory.Exists(Path.Combine(BaseDirectory, "A", "B")));
            Assert.Equal("Keep", Repository.ListRules().Single().Name);
        }

        [Fact]
        public void AddingAnExistingItemOverwritesIt()
        {
            Repository.AddItem(Rule("", "Same"), Encoding.UTF8.GetBytes("old"));

            // A second add of the same key replaces the contents without error.
            Repository.AddItem(Rule("", "Same"), Encoding.UTF8.GetBytes("new"));

            Assert.Equal("new", Text(Repository.GetContents(Rule("", "Same"))));
        }
    }

    public class ZipfileRuleRepositoryTests : RuleRepositoryTests
    {
        public ZipfileRuleRepositoryTests()
        {
            // The archive sits inside BaseDirectory so Dispose removes it, and it is created empty
            // before the constructor opens it.
            string path = Path.Combine(BaseDirectory, "rules.zip");
            ZipfileRuleRepository.CreateEmptyRepository(path);
            Repository = new ZipfileRuleRepository(path);
        }

        [Fact]
        public void AddingAnExistingItemFails()
        {
            Repository.AddItem(Rule("", "Same"), Encoding.UTF8.GetBytes("old"));

            // Unlike the filesystem repository, a duplicate add throws IOException, and the stored
            // contents keep their first value.
            Assert.Throws<IOException>(() => Repository.AddItem(Rule("", "Same"), Encoding.UTF8.GetBytes("new")));
            Assert.Equal("old", Text(Repository.GetContents(Rule("", "Same"))));
        }

        [Fact]
        public void UpdatingAMissingPlanCreatesIt()
        {
            // For the plan, UpdateItem creates a missing item, whereas a missing rule makes
            // UpdateItem throw FileNotFoundException.
            Repository.UpdateItem(Plan, Encoding.UTF8.GetBytes("plan"));

            Assert.Equal("plan", Text(Repository.GetContents(Plan)));
        }

        [Fact]
        public void ThePlanCannotBeDeletedOrRenamed()
        {
            Repository.AddItem(Plan, Encoding.UTF8.GetBytes("plan"));

            // Both refusals throw AccessViolationException and leave the plan's contents as they
            // were.
            Assert.Throws<AccessViolationException>(() => Repository.DeleteItem(Plan));
            Assert.Throws<AccessViolationException>(() => Repository.RenameItem(Plan, Rule("", "Plan")));
            Assert.Equal("plan", Text(Repository.GetContents(Plan)));
        }
    }
}
