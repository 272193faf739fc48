using System;
using System.IO;
using System.Linq;
using System.Text;
using Enigma.RulesEngine;
using Xunit;

namespace Enigma.RulesEngine.Tests
{
    public class ZipfileRuleRepositoryTests : IDisposable
    {
        private readonly string _path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".zip");
        private readonly ZipfileRuleRepository _repository;
        private static readonly RepositoryItem Plan = new RepositoryItem { Type = RepositoryItemType.ExecutionPlan };

        public ZipfileRuleRepositoryTests()
        {
            ZipfileRuleRepository.CreateEmptyRepository(_path);
            _repository = new ZipfileRuleRepository(_path);
        }

        public void Dispose()
        {
            File.Delete(_path);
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
        public void StoresListsReadsRenamesAndDeletesItemsInOneArchive()
        {
            Assert.Empty(_repository.ListRules());

            _repository.AddItem(Plan, Encoding.UTF8.GetBytes("plan"));
            _repository.AddItem(new RepositoryItem { Type = RepositoryItemType.RuleTemplate, Name = "Tpl" }, new byte[0]);
            _repository.AddItem(new RepositoryItem { Type = RepositoryItemType.ReferenceAssembly, Name = "Lib.dll" }, new byte[0]);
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
            Assert.Equal("tax2", Text(_repository.GetContents(Rule("Sales", "Vat"))));

            _repository.DeleteItem(Rule("Sales", "Vat"));
            Assert.Empty(_repository.ListRules());
            Assert.Equal("plan", Text(_repository.GetContents(Plan)));
        }

        [Fact]
        public void ListsACategoryWithAndWithoutSubcategories()
        {
            _repository.AddItem(Rule("", "Top"), new byte[0]);
            _repository.AddItem(Rule("A", "One"), new byte[0]);
            _repository.AddItem(Rule(Path.Combine("A", "B"), "Two"), new byte[0]);

            Assert.Equal(new[] { "One" }, _repository.ListRules("A").Select(r => r.Name));
            Assert.Equal(new[] { "One", "Two" }, _repository.ListRules("A", true).Select(r => r.Name).OrderBy(n => n));
            Assert.Equal(new[] { "Top" }, _repository.ListRules("", false).Select(r => r.Name));
            Assert.Equal(3, _repository.ListRules().Count());
        }

        [Fact]
        public void GetContentsOfManyKeepsTheOrderGivenAndFailsOnAMissingItem()
        {
            _repository.AddItem(Rule("", "First"), Encoding.UTF8.GetBytes("1"));
            _repository.AddItem(Rule("", "Second"), Encoding.UTF8.GetBytes("2"));

            Assert.Equal(new[] { "2", "1" }, _repository.GetContents(new[] { Rule("", "Second"), Rule("", "First") }).Select(Text));
            Assert.Throws<FileNotFoundException>(() => _repository.GetContents(new[] { Rule("", "First"), Rule("", "Missing") }));
        }

        [Fact]
        public void AddingAnExistingItemFails()
        {
            _repository.AddItem(Rule("", "Same"), Encoding.UTF8.GetBytes("old"));

            Assert.Throws<IOException>(() => _repository.AddItem(Rule("", "Same"), Encoding.UTF8.GetBytes("new")));
            Assert.Equal("old", Text(_repository.GetContents(Rule("", "Same"))));
        }

        [Fact]
        public void UpdatingAMissingPlanCreatesIt()
        {
            _repository.UpdateItem(Plan, Encoding.UTF8.GetBytes("plan"));

            Assert.Equal("plan", Text(_repository.GetContents(Plan)));
        }

        [Fact]
        public void ThePlanCannotBeDeletedOrRenamed()
        {
            _repository.AddItem(Plan, Encoding.UTF8.GetBytes("plan"));

            Assert.Throws<AccessViolationException>(() => _repository.DeleteItem(Plan));
            Assert.Throws<AccessViolationException>(() => _repository.RenameItem(Plan, Rule("", "Plan")));
            Assert.Equal("plan", Text(_repository.GetContents(Plan)));
        }

        [Fact]
        public void MissingItemsFail()
        {
            Assert.Throws<FileNotFoundException>(() => _repository.UpdateItem(Rule("", "Missing"), new byte[0]));
            Assert.Throws<FileNotFoundException>(() => _repository.DeleteItem(Rule("", "Missing")));
            Assert.Throws<FileNotFoundException>(() => _repository.RenameItem(Rule("", "Missing"), Rule("", "Other")));
            Assert.Throws<FileNotFoundException>(() => _repository.GetContents(Rule("", "Missing")));
        }
    }
}
