/*
 * Runs treatments on a patient-loaded or manufacturing scene, covering start, pause, stop, timed
 * end and the block-by-block read-out of stored records. Progress and state are checked on
 * scene.Script, messages through scene.Sent, and stored records on the fake device's Records list.
 */
using System.Text.RegularExpressions;
using Xunit;

public class TreatmentTests
{
    [Fact]
    public void StartPauseAndStop()
        {
        Scene scene = App.WithPatient();
        scene.Run("click Sequence_DEVICE_START_TREATMENT");
        scene.Run("wait 3");
        Assert.True(scene.Script.ProgressBarPercentage > 0);
        // While running, the device's record has no end time.
        Assert.Null(scene.Stimulator.Records[0].End);

        scene.Run("click Sequence_DEVICE_PAUSE_TREATMENT");
        Assert.Equal(1, scene.Sent(SPUPTestScriptSimple.DataType.Write_PauseTreatment));
        // The elapsed-time text is frozen while paused, and the record gains one pause.
        string elapsed = scene.Script.Text_TimeElapsed.text;
        scene.Run("wait 2");
        Assert.Equal(elapsed, scene.Script.Text_TimeElapsed.text);
        Assert.Single(scene.Stimulator.Records[0].Pauses);

        scene.Run("click Sequence_DEVICE_STOP_TREATMENT");
        Assert.Equal(1, scene.Sent(SPUPTestScriptSimple.DataType.Write_StopTreatment));
        scene.Run("wait 0.1");
        Assert.False(scene.Script.Flag_TreatmentRunning);
        Assert.False(scene.Script.Flag_TreatmentPaused);
        // Stopping clears both flags and resets the progress bar to 0.
        Assert.Equal(0, scene.Script.ProgressBar.BarValue);
        Assert.NotNull(scene.Stimulator.Records[0].End);
        }

    [Fact]
    public void PhysicianTreatmentEndsAfterSixtySeconds()
        {
        Scene scene = App.WithPatient();
        scene.Run("click Sequence_DEVICE_START_TREATMENT");
        // A physician treatment runs for sixty seconds: still running at 59, then finished with
        // one stop message by 61.
        scene.Run("wait 59");
        Assert.True(scene.Script.Flag_TreatmentRunning);
        Assert.False(scene.Script.WhenDoneContainer.activeSelf);

        scene.Run("wait 2");
        Assert.False(scene.Script.Flag_TreatmentRunning);
        Assert.True(scene.Script.WhenDoneContainer.activeSelf);
        Assert.Equal(1, scene.Sent(SPUPTestScriptSimple.DataType.Write_StopTreatment));
        }

    [Fact]
    public void ManufacturingTreatmentEndsWhenTheBarIsFull()
        {
        Scene scene = App.Ready(manufacturing: true);
        // With fDuration 1, the bar is still under 100 at 59 seconds and no stop has been sent.
        // The stop follows by 61 seconds.
        scene.Run("type fDuration 1");
        scene.Run("click Sequence_DEVICE_START_TREATMENT");
        scene.Run("wait 59");
        Assert.True(scene.Script.ProgressBar.BarValue < 100);
        Assert.Equal(0, scene.Sent(SPUPTestScriptSimple.DataType.Write_StopTreatment));

        scene.Run("wait 2");
        Assert.False(scene.Script.Flag_TreatmentRunning);
        Assert.Equal(1, scene.Sent(SPUPTestScriptSimple.DataType.Write_StopTreatment));
        }

    [Fact]
    public void RecordsAreReadOutBlockByBlockUntilDone()
        {
        Scene scene = App.WithPatient();
        // Two start and stop cycles leave two records on the device.
        for(int treatment = 0; treatment < 2; treatment++)
            {
            scene.Run("click Sequence_DEVICE_START_TREATMENT");
            scene.Run("wait 1");
            scene.Run("click Sequence_DEVICE_STOP_TREATMENT");
            scene.Run("wait 1");
            }

        scene.Run("click Sequence_DEVICE_READ_TREATMENT_DATETIMES");
        scene.Run("wait 4");
        // Two stored treatments take three block requests and log two date answers of payload type
        // 26. The sequence then moves on to reading measured data.
        Assert.Equal(3, scene.Sent(SPUPTestScriptSimple.DataType.Read_NextBlockTreatmentData));
        Assert.Equal(2, Regex.Matches(App.Log(), @"ReadCompleteString\(\) {""PayloadType"":26,""DateTime""").Count);
        Assert.Equal((int)SPUPTestScriptSimple.SequenceOfEvents.DEVICE_READ_MEASURED_DATA, scene.Script.Sequence);
        }
}
