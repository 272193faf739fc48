/*
 * Runs rule workflows end to end. The helpers write a XAML plan with an Amount input, a Result
 * output and an empty RulesContainer, plus rules that each assign one value to Result. A RuleSet
 * is built on a repository, LoadRules picks the rules, optionally by category, and Execute runs
 * them through the plan. Because every rule writes Result, the final value shows which rule ran
 * last. Inputs come from a dictionary or an object's properties, and outputs go to a dictionary or
 * a typed result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Enigma.RulesEngine;
using Xunit;

namespace Enigma.RulesEngine.Tests
{
    public class RuleSetTests : TestDirectory
    {
        /// <summary>
        /// Default and x namespace declarations shared by the plan and every rule.
        /// </summary>
        private const string Namespaces = "xmlns=\"http://schemas.microsoft.com/netfx/2009/xaml/activities\" xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\"";
        private readonly FilesystemRuleRepository _repository;

        public class Outcome
        {
            public int Result { get; set; }
        }

        public struct OutcomeValue
        {
            public int Result { get; set; }
        }

        public RuleSetTests()
        {
            _repository = new FilesystemRuleRepository(BaseDirectory);
            // Each test's repository starts with the plan, so only rules need adding.
            AddPlan(_repository);
        }

        /// <summary>
        /// The plan takes Amount in and gives Result out; its RulesContainer receives the rules.
        /// </summary>
        private static void AddPlan(IRuleRepository repository)
        {
            repository.AddItem(new RepositoryItem { Type = RepositoryItemType.ExecutionPlan }, Encoding.UTF8.GetBytes(
                "<Activity x:Class=\"ExecutionPlan\" " + Namespaces + " xmlns:era=\"clr-namespace:Enigma.RulesEngine.Activities;assembly=Enigma.RulesEngine.Activities\">" +
                "<x:Members><x:Property Name=\"Amount\" Type=\"InArgument(x:Int32)\" /><x:Property Name=\"Result\" Type=\"OutArgument(x:Int32)\" /></x:Members>" +
                "<era:RulesContainer /></Activity>"));
        }

        /// <summary>
        /// A rule that assigns value, a literal or "[Amount]", to Result.
        /// </summary>
        private static void AddRule(IRuleRepository repository, string category, string name, string value)
        {
            // Both arguments are in-out so a rule can read Amount and overwrite Result. The value
            // goes into the Value attribute as is, so "1" is a literal and "[Amount]" an
            // expression, and x:Class takes the rule name.
            repository.AddItem(new RepositoryItem { Type = RepositoryItemType.Rule, Category = category, Name = name }, Encoding.UTF8.GetBytes(
                "<Activity x:Class=\"" + name + "\" " + Namespaces + ">" +
                "<x:Members><x:Property Name=\"Amount\" Type=\"InOutArgument(x:Int32)\" /><x:Property Name=\"Result\" Type=\"InOutArgument(x:Int32)\" /></x:Members>" +
                "<Assign x:TypeArguments=\"x:Int32\" To=\"[Result]\" Value=\"" + value + "\" /></Activity>"));
        }

        private static IDictionary<string, object> Amount(int amount)
        {
            return new Dictionary<string, object> { { "Amount", amount } };
        }

        [Fact]
        public void ExecutesTheLoadedRulesInOrderThroughThePlan()
        {
            AddRule(_repository, "", "First", "1");
            AddRule(_repository, "", "Second", "[Amount]");
            RuleSet ruleSet = new RuleSet(_repository);

            ruleSet.LoadRules();

            // First sets 1 and Second then sets Amount, so a Result of 5 shows Second ran after
            // First; the second call with 8 shows one loaded set runs again with new inputs.
            Assert.Equal(5, ruleSet.Execute(Amount(5))["Result"]);
            Assert.Equal(8, ruleSet.Execute(Amount(8))["Result"]);
        }

        [Fact]
        public void LoadsOnlyTheRulesOfACategory()
        {
            AddRule(_repository, "", "Top", "1");
            AddRule(_repository, "A", "Middle", "2");
            AddRule(_repository, Path.Combine("A", "B"), "Deep", "3");
            RuleSet category = new RuleSet(_repository);
            RuleSet withSubcategories = new RuleSet(_repository);

            category.LoadRules("A");
            withSubcategories.LoadRules("A", true);

            // Category A alone loads only Middle, giving 2. With subcategories Deep also runs, and
            // runs last, giving 3. Top at the root loads in neither case.
            Assert.Equal(2, category.Execute(Amount(0))["Result"]);
            Assert.Equal(3, withSubcategories.Execute(Amount(0))["Result"]);
        }

        [Fact]
        public void TakesTheInputsFromAnObjectsProperties()
        {
            AddRule(_repository, "", "Copy", "[Amount]");
            RuleSet ruleSet = new RuleSet(_repository);
            ruleSet.LoadRules();

            // The anonymous object's Amount property takes the place of the dictionary entry.
            Assert.Equal(7, ruleSet.Execute(new { Amount = 7 })["Result"]);
        }

        [Fact]
        public void SetsTheOutputsOntoTheResultsProperties()
        {
            AddRule(_repository, "", "Copy", "[Amount]");
            RuleSet ruleSet = new RuleSet(_repository);
            ruleSet.LoadRules();

            Assert.Equal(4, ruleSet.Execute<Outcome>(Amount(4)).Result);
            Assert.Equal(6, ruleSet.Execute<Outcome>(new { Amount = 6 }).Result);
            // OutcomeValue is a struct, so this shows the output also lands on a value type, not
            // only on a class.
            Assert.Equal(3, ruleSet.Execute<OutcomeValue>(Amount(3)).Result);
        }

        [Fact]
        public void APlanWithNoRulesReturnsItsOutputsUnchanged()
        {
            RuleSet ruleSet = new RuleSet(_repository);
            ruleSet.LoadRules();

            IDictionary<string, object> outputs = ruleSet.Execute(Amount(5));

            // With no rule Result keeps its default 0. Amount is input only, so it is absent from
            // the outputs, leaving a single entry.
            Assert.Equal(0, outputs["Result"]);
            Assert.Single(outputs);
        }

        [Fact]
        public void FailsWhenNotLoadedOrWithoutARepository()
        {
            // Executing before LoadRules fails, and a RuleSet made without a repository cannot
            // load.
            Assert.Throws<InvalidOperationException>(() => new RuleSet(_repository).Execute(Amount(1)));
            Assert.Throws<InvalidOperationException>(() => new RuleSet().LoadRules());
        }

        [Fact]
        public void RunsTheSameRulesFromAZipRepository()
        {
            string path = Path.Combine(BaseDirectory, "rules.zip");
            ZipfileRuleRepository.CreateEmptyRepository(path);
            ZipfileRuleRepository repository = new ZipfileRuleRepository(path);
            AddPlan(repository);
            AddRule(repository, "A", "First", "1");
            AddRule(repository, "A", "Second", "[Amount]");
            RuleSet ruleSet = new RuleSet(repository);

            // The same plan and rules read from a zip archive give Amount back, 9, through
            // category A.
            ruleSet.LoadRules("A");

            Assert.Equal(9, ruleSet.Execute(Amount(9))["Result"]);
        }
    }
}
