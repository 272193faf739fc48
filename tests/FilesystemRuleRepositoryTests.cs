using System;
using System.IO;
using System.Linq;
using System.Text;
using Enigma.RulesEngine;
using Xunit;

namespace Enigma.RulesEngine.Tests
{
    public class FilesystemRuleRepositoryTests : IDisposable
    {
        private readonly string _baseDirectory = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly FilesystemRuleRepository _repository;

        public FilesystemRuleRepositoryTests()
        {
            Directory.CreateDirectory(_baseDirectory);
            _repository = new FilesystemRuleRepository(_baseDirectory);
        }

        public void Dispose()
        {
            Directory.Delete(_baseDirectory, true);
        }

        private static RepositoryItem Rule(string category, string name)
        {
            return new RepositoryItem { Type = RepositoryItemType.Rule, Category = category, Name = name };
        }

        private static string Text(byte[] contents)
        {
            return Encoding.UTF8.GetString(contents);
        }

        [Fact]
        public void StoresListsReadsRenamesAndDeletesItems()
        {
            var plan = new RepositoryItem { Type = RepositoryItemType.ExecutionPlan };
            var template = new RepositoryItem { Type = RepositoryItemType.RuleTemplate, Name = "Tpl" };
            var assembly = new RepositoryItem { Type = RepositoryItemType.ReferenceAssembly, Name = "Lib.dll" };
            _repository.AddItem(plan, Encoding.UTF8.GetBytes("plan"));
            _repository.AddItem(template, Encoding.UTF8.GetBytes("template"));
            _repository.AddItem(assembly, Encoding.UTF8.GetBytes("assembly"));
            _repository.AddItem(Rule("Sales", "Tax"), Encoding.UTF8.GetBytes("tax"));

            Assert.Null(_repository.ListByType(RepositoryItemType.ExecutionPlan).Single().Name);
            Assert.Equal("Tpl", _repository.ListByType(RepositoryItemType.RuleTemplate).Single().Name);
            Assert.Equal("Lib.dll", _repository.ListByType(RepositoryItemType.ReferenceAssembly).Single().Name);
            RepositoryItem rule = _repository.ListRules().Single();
            Assert.Equal("Sales", rule.Category);
            Assert.Equal("Tax", rule.Name);

            _repository.UpdateItem(rule, Encoding.UTF8.GetBytes("tax2"));
            Assert.Equal("tax2", Text(_repository.GetContents(rule)));

            _repository.RenameItem(rule, Rule("Sales", "Vat"));
            Assert.Equal("Vat", _repository.ListRules("Sales").Single().Name);

            _repository.DeleteItem(Rule("Sales", "Vat"));
            Assert.Empty(_repository.ListRules());
            Assert.Equal("plan", Text(_repository.GetContents(plan)));
        }

        [Fact]
        public void ListsACategoryWithAndWithoutSubcategories()
        {
            _repository.AddItem(Rule("", "Top"), new byte[0]);
            _repository.AddItem(Rule("A", "One"), new byte[0]);
            _repository.AddItem(Rule(Path.Combine("A", "B"), "Two"), new byte[0]);

            Assert.Equal(new[] { "One" }, _repository.ListRules("A").Select(r => r.Name));
            Assert.Equal(new[] { "One", "Two" }, _repository.ListRules("A", true).Select(r => r.Name));
            Assert.Equal(new[] { "Top", "One", "Two" }, _repository.ListByType(RepositoryItemType.Rule).Select(r => r.Name));
            Assert.Equal(Path.Combine("A", "B"), _repository.ListRules("A", true).Last().Category);
        }

        [Fact]
        public void GetContentsOfManyKeepsTheOrderGiven()
        {
            _repository.AddItem(Rule("", "First"), Encoding.UTF8.GetBytes("1"));
            _repository.AddItem(Rule("", "Second"), Encoding.UTF8.GetBytes("2"));

            byte[][] contents = _repository.GetContents(new[] { Rule("", "Second"), Rule("", "First") });

            Assert.Equal(new[] { "2", "1" }, contents.Select(Text));
        }

        [Fact]
        public void DeletingTheLastRuleRemovesEmptiedFoldersButNotTheBaseFolder()
        {
            _repository.AddItem(Rule(Path.Combine("A", "B"), "Only"), new byte[0]);

            _repository.DeleteItem(Rule(Path.Combine("A", "B"), "Only"));

            Assert.False(Directory.Exists(Path.Combine(_baseDirectory, "A")));
            Assert.True(Directory.Exists(_baseDirectory));
        }

        [Fact]
        public void DeletingARuleKeepsFoldersThatStillHoldItems()
        {
            _repository.AddItem(Rule("A", "Keep"), new byte[0]);
            _repository.AddItem(Rule(Path.Combine("A", "B"), "Gone"), new byte[0]);

            _repository.DeleteItem(Rule(Path.Combine("A", "B"), "Gone"));

            Assert.False(Directory.Exists(Path.Combine(_baseDirectory, "A", "B")));
            Assert.Equal("Keep", _repository.ListRules().Single().Name);
        }

        [Fact]
        public void MissingItemsFail()
        {
            Assert.Throws<FileNotFoundException>(() => _repository.UpdateItem(Rule("", "Missing"), new byte[0]));
            Assert.Throws<FileNotFoundException>(() => _repository.DeleteItem(Rule("", "Missing")));
            Assert.Throws<FileNotFoundException>(() => _repository.GetContents(Rule("", "Missing")));
        }

        [Fact]
        public void AddingAnExistingItemOverwritesIt()
        {
            _repository.AddItem(Rule("", "Same"), Encoding.UTF8.GetBytes("old"));

            _repository.AddItem(Rule("", "Same"), Encoding.UTF8.GetBytes("new"));

            Assert.Equal("new", Text(_repository.GetContents(Rule("", "Same"))));
        }
    }
}
