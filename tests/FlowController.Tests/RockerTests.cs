/*
 * Tests of the rocker tab against simulated Rocker devices: manual moves by angle and speed, the
 * sequence editor, a sequence fetched from the device into a fresh tab, and the dialogs that save
 * to and start several rockers. Each test drives the host by text commands through HostSteps. The
 * checks compare the last frames the simulator received with the screen text and with the rows
 * built by Rows. Moves send M;angle;rpm;flag;, a stored sequence S;, start R1; and stop R0;.
 */
using FlowController;
using MauiHost;
using Plugin.BLE.Simulation;
using Xunit;
using static FlowController.Tests.HostSteps;

namespace FlowController.Tests
{
    public class RockerTests
    {
        /// <summary>
        /// Each row is the step's base text followed by its progress text, so a running step shows
        /// its ► marker and counters such as (1/2).
        /// </summary>
        static string[] Rows(Host h, int tab) =>
            h.OnUi(() => MainPage.rockerVariables[tab - 1].SequenceSteps.Select(s => s.BaseText + s.Progress).ToArray());

        [Fact]
        public void MoveByAngleAndSpeedShowsLivePositionAndSetZeroTares()
        {
            using var h = new Host();
            Connect(h, 1, "Rocker_01");
            // The test expects the second entry of 20 to leave the speed at 10: both the slider
            // and the move frame carry 10.
            Run(h, "slide RockerAngleSlider 30", "enter RockerRpmEntry 10", "enter RockerRpmEntry 20");
            Assert.Contains("#RockerRpmSlider 10 ", h.Run("screen"));
            Run(h, "tap MOVE");
            Assert.Equal("M;30;10;0;", Frames("Rocker_01").Last());
            Until(h, () => h.Run("screen").Contains("#RockerPosLabel \"30\""));

            // SET ZERO sends M;0;rpm;1;, keeping the current speed; after a second, both the
            // position label and the angle entry read 0.
            Run(h, "tap SET ZERO");
            Assert.Equal("M;0;10;1;", Frames("Rocker_01").Last());
            Run(h, "wait 1");
            var screen = h.Run("screen");
            Assert.Contains("#RockerPosLabel \"0\"", screen);
            Assert.Contains("#RockerAngleEntry \"0\"", screen);
        }

        [Fact]
        public void EditorStepKindsRunWithProgressMarkedUntilStop()
        {
            using var h = new Host();
            Connect(h, 1, "Rocker_01");
            Run(h, "tap SEQUENCE", "tap MOVE TO ANGLE", "enter RockerMoveToAngleValue 60");
            // ADD rejects 60 with the -50..50 range alert, so no step is added and the stored
            // frame holds only five steps.
            Assert.Contains("alert: \"Error\" \"Angle must be between -50 and 50\"", h.Run("tap ADD"));
            // Copy from step 1 to step 1 appends one copy of step 1 as step 5, which is why the
            // stored frame ends with a second MOVE:10.
            Run(h, "answer OK", "enter RockerMoveToAngleValue 10", "tap ADD",
                "tap WAIT TIME", "enter RockerWaitTimeSecondsValue 30", "tap ADD", "tap SPEED", "enter RockerSpeedValue 7", "tap ADD",
                "tap LOOP", "enter RockerLoopFromStepValue 1", "enter RockerLoopNumberOfTimesValue 2", "tap ADD",
                "tap COPY STEP", "enter RockerCopyFromStepValue 1", "enter RockerCopyToStepValue 1", "tap ADD", "tap START SEQUENCE");
            var frames = Frames("Rocker_01").ToList();
            // Each step is encoded as KIND:args followed by |, for example LOOP:1:2 for a loop
            // from step 1 twice, and this frame must precede R1;.
            int stored = frames.IndexOf("S;MOVE:10|WAIT_TIME:30|RPM:7|LOOP:1:2|MOVE:10|");
            Assert.True(stored >= 0 && frames.IndexOf("R1;") > stored);

            // While step 2 is waiting, its row shows the marker and an elapsed clock, and loop
            // step 4 reports pass 1 of 2.
            Until(h, () => Rows(h, 1)[1].StartsWith("► Step 2: Wait 0h 0min 30s (00:00:"));
            Assert.Equal("► Step 4: Loop from Step 1, 2 times (1/2)", Rows(h, 1)[3]);
            Assert.Contains("#RockerStartStopSequenceButton \"STOP SEQUENCE\"", h.Run("screen"));

            Run(h, "tap STOP SEQUENCE");
            Assert.Equal("R0;", Frames("Rocker_01").Last());
            Until(h, () => h.Run("screen").Contains("\"START SEQUENCE\""));
            // After stop, every row loses its marker and progress.
            Assert.Equal(new[]
            {
                "Step 1: Move to Angle 10°", "Step 2: Wait 0h 0min 30s", "Step 3: Speed 7 RPM", "Step 4: Loop from Step 1, 2 times", "Step 5: Move to Angle 10°",
            }, Rows(h, 1));
        }

        [Fact]
        public void SequenceHeldByDeviceIsFetchedInAFreshTab()
        {
            using var h = new Host();
            Connect(h, 1, "Rocker_01");
            Run(h, "tap SEQUENCE");
            // With an empty editor and nothing sent to the device, START SEQUENCE gives a No
            // Sequence alert.
            Assert.Contains("alert: \"No Sequence\"", h.Run("tap START SEQUENCE"));
            Run(h, "answer OK", "tap MOVE TO ANGLE", "enter RockerMoveToAngleValue -10", "tap ADD",
                "tap SPEED", "enter RockerSpeedValue 3", "tap ADD", "tap START SEQUENCE");
            // Disconnecting only after the simulator status contains Q0;E0/2; lets the second tab
            // find this two-step sequence on the device.
            Until(h, () => DeviceSimulator.Find("Rocker_01").Status.Contains("Q0;E0/2;"));
            Run(h, "tap DISCONNECT");

            Connect(h, 2, "Rocker_01");
            Run(h, "tap SEQUENCE");
            Assert.Empty(Rows(h, 2));
            Run(h, "tap START SEQUENCE");
            Until(h, () => Rows(h, 2).Length == 2);
            // The fresh tab's start sends R1; then XEQ;, and its rows fill from the device; the
            // rows are compared with the ► marker trimmed because the fetched sequence may already
            // be running.
            Assert.Equal(new[] { "R1;", "XEQ;" }, Frames("Rocker_01").TakeLast(2));
            Assert.Equal(new[] { "Step 1: Move to Angle -10°", "Step 2: Speed 3 RPM" }, Rows(h, 2).Select(r => r.TrimStart('►', ' ')));
        }

        [Fact]
        public void SaveToSeveralRockersAndStartAllThroughTheirDialogs()
        {
            using var h = new Host();
            Connect(h, 1, "Rocker_01");
            Run(h, "tap SEQUENCE", "tap WAIT TIME", "enter RockerWaitTimeSecondsValue 20", "tap ADD");
            Connect(h, 2, "Rocker_02");
            Run(h, "tap SEQUENCE", "tap MOVE TO ANGLE", "enter RockerMoveToAngleValue 15", "tap ADD",
                "tap WAIT TIME", "enter RockerWaitTimeSecondsValue 20", "tap ADD", "tap SAVE TO DEVICES");
            // The first SAVE TO DEVICES tap opens a dialog that Back closes; Back also asserts
            // that no user operation is left pending.
            Back(h);
            h.Run("tap SAVE TO DEVICES");
            var dialog = h.Run("screen");
            Assert.Contains("SAVE ROCKER SEQUENCE", dialog);
            // In the reopened dialog, Device 2 is listed already checked and Rocker_01 is checked
            // by hand.
            Assert.Contains("CheckBox [x]\n    Label \"Device 2: Rocker_02\"", dialog.Replace("\r", ""));
            Run(h, "check Rocker_01");
            var saved = h.Run("doubletap SAVE");
            Assert.DoesNotContain("error", saved);
            Assert.Contains("Sequence saved to 2 device(s)", saved);
            Run(h, "answer OK");
            // Each device receives its own tab's steps, not the steps of the tab that opened the
            // dialog.
            Assert.Equal("S;WAIT_TIME:20|", Frames("Rocker_01").Last());
            Assert.Equal("S;MOVE:15|WAIT_TIME:20|", Frames("Rocker_02").Last());

            Run(h, "tap START ALL SEQUENCES");
            Back(h);
            Run(h, "tap START ALL SEQUENCES");
            Assert.Contains("START ROCKER SEQUENCES", h.Run("screen"));
            var started = h.Run("doubletap START");
            Assert.DoesNotContain("error", started);
            Assert.Contains("Started 2 sequences", started);
            Run(h, "answer OK");
            Assert.Contains("R1;", Frames("Rocker_01"));
            Assert.Contains("R1;", Frames("Rocker_02"));
            // Both tabs show their wait step running: step 1 on Rocker_01, and step 2 on
            // Rocker_02, whose move step comes first.
            Until(h, () => Rows(h, 1)[0].StartsWith("► Step 1: Wait") && Rows(h, 2)[1].StartsWith("► Step 2: Wait"));

            Run(h, "tap STOP SEQUENCE");
            Until(h, () => h.Run("screen").Contains("\"START SEQUENCE\""));
            // STOP SEQUENCE acts on the current tab, which is tab 2 after the second Connect;
            // switching to tab 1 still shows STOP SEQUENCE there.
            Assert.Contains("#RockerStartStopSequenceButton \"STOP SEQUENCE\"", h.Run("tap 1") + h.Run("screen"));
        }
    }
}
