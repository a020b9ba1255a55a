/*
 * Tests of the flow controller sequence editor and of how it exchanges sequences with simulated
 * devices, driven through host text commands. Editor connects a tab and opens its sequence panel.
 * Rows strips the two-character run prefix so that texts compare equal whether or not a sequence
 * runs. AddEveryKind builds the ten steps listed in AllKinds, which several tests use as expected
 * rows. The tests cover editing, importing between tabs, the S; frame sent before R1; on start,
 * R0; on stop, fetching a device-held sequence, and dialogs that send only to checked devices.
 */
using FlowController;
using MauiHost;
using Xunit;
using static FlowController.Tests.HostSteps;

namespace FlowController.Tests
{
    public class SequenceTests
    {
        /// <summary>
        /// Expected rows after AddEveryKind, in the order added; step numbers start at 1, and wait
        /// times read as hours, minutes and seconds.
        /// </summary>
        static readonly string[] AllKinds =
        {
            "Step 1: Set Flow Setpoint 80 μl/min", "Step 2: Wait 0h 0min 3s", "Step 3: Wait 5 μl", "Step 4: Purge ON",
            "Step 5: Purge OFF", "Step 6: Start Device", "Step 7: Stop Device", "Step 8: Datalog START", "Step 9: Datalog STOP",
            "Step 10: Loop from Step 2, 2 times",
        };

        // Connects and opens the tab's sequence panel.
        static void Editor(Host h, int tab, string name)
        {
            Connect(h, tab, name);
            // SEQUENCE is tapped only when panelSelected is not 2, so a tab already showing that
            // panel is left as it is.
            if (h.OnUi(() => MainPage.flowcontrollerVariables[tab - 1].panelSelected != 2))
                h.Run("tap SEQUENCE");
        }

        /// <summary>
        /// For example "► Step 3: Wait 0h 0min 8s" becomes "Step 3: Wait 0h 0min 8s"; text without
        /// either prefix is kept whole.
        /// </summary>
        static string[] Rows(Host h, int tab) => h.OnUi(() => MainPage.flowcontrollerVariables[tab - 1].SequenceSteps
            .Select(s => s.BaseText.StartsWith("► ") || s.BaseText.StartsWith("  ") ? s.BaseText.Substring(2) : s.BaseText).ToArray());

        /// <summary>
        /// The purge, start/stop and datalog choices add a step on a single tap, so only the kinds
        /// that take a value need ADD.
        /// </summary>
        static void AddEveryKind(Host h) => Run(h, "tap FLOW SP", "enter FlowSetpointValue 80", "tap ADD",
            "tap WAIT TIME", "enter WaitTimeSecondsValue 3", "tap ADD", "tap WAIT VOL", "enter WaitVolumeValue 5", "tap ADD",
            "tap PURGE", "tap PURGE ON", "tap PURGE OFF", "tap START / STOP", "tap START DEVICE", "tap STOP DEVICE",
            "tap DATALOG", "tap DATALOG START", "tap DATALOG STOP",
            "tap LOOP", "enter LoopFromStepValue 2", "enter LoopNumberOfTimesValue 2", "tap ADD");

        [Fact]
        public void EditorAddsEveryKindInsertsAfterSelectionAndDeletes()
        {
            using var h = new Host();
            Editor(h, 1, "FlowController_01");
            Assert.Contains("alert: \"No Selection\"", h.Run("tap DELETE STEP"));
            h.Run("answer OK");
            AddEveryKind(h);
            // Copy from 1 to 2 appends steps 1 and 2 as steps 11 and 12.
            Run(h, "tap COPY STEP", "enter CopyFromStepValue 1", "enter CopyToStepValue 2", "tap ADD");
            Assert.Equal(AllKinds.Append("Step 11: Set Flow Setpoint 80 μl/min").Append("Step 12: Wait 0h 0min 3s"), Rows(h, 1));
            // Selecting row 1 (step 2) makes the next add insert after it: Start Device becomes
            // step 3, the former step 3 moves to step 4, and there are 13 rows.
            Run(h, "item SequenceStepsCollection 1", "tap START / STOP", "tap START DEVICE");
            var rows = Rows(h, 1);
            Assert.Equal(13, rows.Length);
            Assert.Equal("Step 3: Start Device", rows[2]);
            Assert.Equal("Step 4: Wait 5 μl", rows[3]);

            // Tapping row 0 twice clears the selection (white background, transparent stroke), so
            // the next add goes to the end as step 14.
            Run(h, "item SequenceStepsCollection 0", "item SequenceStepsCollection 0");
            Assert.Contains("[0] \"Step 1: Set Flow Setpoint 80 μl/min\" bg=White stroke=Transparent", h.Run("screen"));
            Run(h, "tap STOP DEVICE");
            Assert.Equal("Step 14: Stop Device", Rows(h, 1)[13]);

            // Deleting row 2 removes the inserted Start Device and renumbers, bringing Wait 5 μl
            // back to step 3.
            Run(h, "item SequenceStepsCollection 2", "tap DELETE STEP");
            Assert.Equal("Step 3: Wait 5 μl", Rows(h, 1)[2]);
            // Delete All asks first: Cancel keeps all 13 rows, while Delete clears them.
            Assert.Contains("alert: \"Delete All Steps\"", h.Run("tap DELETE ALL"));
            h.Run("answer Cancel");
            Assert.Equal(13, Rows(h, 1).Length);
            h.Run("tap DELETE ALL");
            h.Run("answer Delete");
            Assert.Empty(Rows(h, 1));
        }

        [Fact]
        public void ImportCopiesAnotherTabsStepsWithoutRunMarkers()
        {
            using var h = new Host();
            Editor(h, 2, "FlowController_02");
            // While no other tab holds steps, import shows No Sequences.
            Assert.Contains("alert: \"No Sequences\"", h.Run("tap IMPORT SEQUENCE"));
            h.Run("answer OK");
            Editor(h, 1, "FlowController_01");
            Run(h, "tap START / STOP", "tap START DEVICE", "tap WAIT TIME", "enter WaitTimeSecondsValue 20", "tap ADD", "tap START SEQUENCE");
            // Waits until step 2 is marked running, so the import below copies from a tab whose
            // rows carry run markers.
            Until(h, () => h.OnUi(() => MainPage.flowcontrollerVariables[0].SequenceSteps[1].BaseText.StartsWith("► ")));

            h.Run("tap 2");
            // The import list names each other tab with its step count; the copied rows carry
            // neither ► nor progress.
            Assert.Contains("[Device 1 (2 steps)]", h.Run("tap IMPORT SEQUENCE"));
            Assert.Contains("Imported 2 steps from Device 1", h.Run("answer Device 1 (2 steps)"));
            h.Run("answer OK");
            Assert.Equal(new[] { "Step 1: Start Device", "Step 2: Wait 0h 0min 20s" },
                h.OnUi(() => MainPage.flowcontrollerVariables[1].SequenceSteps.Select(s => s.BaseText + s.Progress).ToArray()));
        }

        [Fact]
        public void StartSendsStepsAndR1MarksRunningStepAndStopSendsR0()
        {
            using var h = new Host();
            Editor(h, 1, "FlowController_02");
            Assert.Contains("alert: \"No Sequence\"", h.Run("tap START SEQUENCE"));
            h.Run("answer OK");
            Run(h, "tap FLOW SP", "enter FlowSetpointValue 80", "tap ADD", "tap START / STOP", "tap START DEVICE",
                "tap WAIT TIME", "enter WaitTimeSecondsValue 8", "tap ADD", "tap START / STOP", "tap STOP DEVICE", "tap START SEQUENCE");
            Until(h, () => Frames("FlowController_02").Contains("R1;"));
            var frames = Frames("FlowController_02");
            // The S; frame lists each step followed by |, with FLOW_SP carrying its value, and it
            // must come at least one frame before R1;.
            Assert.InRange(Array.IndexOf(frames, "S;FLOW_SP:80|START_DEVICE|WAIT_TIME:8|STOP_DEVICE|"), 0, Array.IndexOf(frames, "R1;") - 1);

            var v = MainPage.flowcontrollerVariables[0];
            // Step 3 is marked running with an elapsed clock under ten seconds, and the flow must
            // settle within 2 of the 80 set in step 1.
            Until(h, () => h.OnUi(() => v.SequenceSteps[2].BaseText == "► Step 3: Wait 0h 0min 8s" && v.SequenceSteps[2].Progress.StartsWith(" (00:00:0")));
            Until(h, () => Math.Abs(v.flow - 80) < 2);
            Assert.Contains("#StartStopSequenceButton \"STOP SEQUENCE\"", h.Run("screen"));
            // While running, the current step is prefixed with ► and the others with two spaces.
            Assert.Equal(new[] { "  Step 1: Set Flow Setpoint 80 μl/min", "  Step 2: Start Device", "► Step 3: Wait 0h 0min 8s", "  Step 4: Stop Device" },
                h.OnUi(() => v.SequenceSteps.Select(s => s.BaseText).ToArray()));

            h.Run("tap STOP SEQUENCE");
            Assert.Equal("R0;", Frames("FlowController_02").Last());
            // After R0;, the running flag clears and every row returns to a plain "Step " prefix
            // with empty progress.
            Until(h, () => h.OnUi(() => !v._isSequenceRunning && v.SequenceSteps.All(s => s.BaseText.StartsWith("Step ") && s.Progress == "")));
            Assert.Contains("#StartStopSequenceButton \"START SEQUENCE\"", h.Run("screen"));
        }

        [Fact]
        public void SequenceStoredOnDeviceIsFetchedInFreshTab()
        {
            using var h = new Host();
            Editor(h, 1, "FlowController_01");
            AddEveryKind(h);
            h.Run("tap SAVE TO DEVICES");
            Assert.Contains("Sequence saved to 1 device(s)", h.Run("tap SAVE"));
            Run(h, "answer OK", "tap DISCONNECT");

            Editor(h, 2, "FlowController_01");
            // The fresh tab starts empty; START SEQUENCE raises no alert, and the rows come from
            // the device.
            Assert.Empty(Rows(h, 2));
            Assert.DoesNotContain("alert", h.Run("tap START SEQUENCE"));
            Until(h, () => MainPage.flowcontrollerVariables[1].SequenceSteps.Count == AllKinds.Length);
            Assert.Equal(AllKinds, Rows(h, 2));
            var frames = Frames("FlowController_01");
            // Exactly one S; frame was ever sent, and XEQ; follows R1;, so the rows came from the
            // device's stored copy.
            Assert.Single(frames, f => f.StartsWith("S;"));
            Assert.True(Array.IndexOf(frames, "XEQ;") > Array.IndexOf(frames, "R1;"));
        }

        [Fact]
        public void SaveAndStartAllSendOnlyToCheckedDevices()
        {
            using var h = new Host();
            Editor(h, 1, "FlowController_01");
            Run(h, "tap START / STOP", "tap START DEVICE", "tap STOP DEVICE");
            Editor(h, 2, "FlowController_02");
            // Tab 2 imports tab 1's two steps, so both tabs hold the same sequence.
            Run(h, "tap IMPORT SEQUENCE", "answer Device 1 (2 steps)", "answer OK");

            h.Run("tap SAVE TO DEVICES");
            Back(h);
            h.Run("tap SAVE TO DEVICES");
            // check toggles a box; with Device 2 listed already checked, checking both leaves only
            // Device 1 selected, which the save message and frames confirm.
            Run(h, "check Device 1", "check Device 2");
            var saved = h.Run("doubletap SAVE");
            Assert.DoesNotContain("error", saved);
            Assert.Contains("Sequence saved to 1 device(s):\\nDevice 1", saved);
            h.Run("answer OK");
            Assert.Equal("S;START_DEVICE|STOP_DEVICE|", Frames("FlowController_01").Last());
            Assert.DoesNotContain(Frames("FlowController_02"), f => f.StartsWith("S;"));

            h.Run("tap START ALL SEQUENCES");
            Back(h);
            h.Run("tap START ALL SEQUENCES");
            Assert.Contains("Device 2: FlowController_02 (2 steps)", h.Run("screen"));
            // Checking Device 1 here leaves only Device 2 selected, so only FlowController_02 is
            // started.
            Run(h, "check Device 1");
            var started = h.Run("doubletap START");
            Assert.DoesNotContain("error", started);
            Assert.Contains("Started 1 sequence on:\\nDevice 2", started);
            h.Run("answer OK");
            var frames = Frames("FlowController_02");
            // Start all sends the S; frame before R1;, so FlowController_02 gets the sequence here
            // even though the save skipped it.
            Assert.InRange(Array.IndexOf(frames, "S;START_DEVICE|STOP_DEVICE|"), 0, Array.IndexOf(frames, "R1;") - 1);
            Assert.DoesNotContain("R1;", Frames("FlowController_01"));
        }
    }
}
