// LevelScriptRulesTests: the forms of script that the placeholder level's triggers and cinematic write, as
// ActionExecuter runs them: statements one after another, an argument with spaces, a bool argument, a call on what
// a call answers (Triggers.GetTrigger(...).Disable()), and a statement whose call throws, after which the script
// goes on.
using Common.Events;
using Common.Triggers;
using EuphoriaGame.Input;
using Xunit;

namespace Euphoria.Tests
{
    // A script object whose call fails, as a call on a name the level lacks does.
    public class FailingScriptProbe
    {
        /// <summary>
        /// Throws the type that a Dictionary lookup of a missing key throws.
        /// </summary>
        public void Fail(string aWhat)
        {
            throw new System.Collections.Generic.KeyNotFoundException(aWhat);
        }
    }

    /// <summary>
    /// Shares the collection with the mechanics tests, which also write the script defaults and
    /// roots.
    /// </summary>
    [Collection("Script globals")]
    public class LevelScriptRulesTests
    {
        [Fact]
        public void AScriptRunsEachStatementPastOneWhoseCallThrows()
        {
            ScriptProbe lProbe = new ScriptProbe();
            TriggerDictionary lTriggers = new TriggerDictionary();
            DataTrigger lGate = new DataTrigger("Gate");
            lGate.myIsEnabledFlag = true;
            lGate.Restore();
            lTriggers.myTriggers.Add("Gate", lGate);
            AllowedInputs lAllowed = new AllowedInputs();
            // The script's object names resolve through these defaults.
            ActionExecuter.Defaults.SetPropertyValue("Probe", lProbe);
            ActionExecuter.Defaults.SetPropertyValue("Failing", new FailingScriptProbe());
            ActionExecuter.Defaults.SetPropertyValue("Triggers", lTriggers);
            ActionExecuter.Defaults.SetPropertyValue("AllowedInput", lAllowed);

            // The statements are split at ';'. "SciFi Level 01" must arrive whole, and Fail's
            // throw must not stop the two statements after it.
            new Action("AllowedInput.SetEnterTimeEdit(false); Failing.Fail(Counter); Probe.Hit(SciFi Level 01); Triggers.GetTrigger(Gate).Disable()").Execute();

            Assert.False(lAllowed.EnterTimeEdit);
            Assert.Equal(new[] { "SciFi Level 01" }, lProbe.myCalls);
            Assert.False(lGate.GetEnabledFlag());
        }
    }
}
