/*
 * Checks screen switching, button swaps and the parsing helpers that read values out of the
 * device's last answer. Tests drive the scene with "click" commands, which can return text, and
 * read the screen number, container visibility and the log written by App.
 */
using System;
using System.IO;
using Xunit;

public class ScreenTests
{
    [Fact]
    public void ScreensChangeAsTheButtonsAsk()
        {
        Scene scene = App.Ready();
        scene.Run("click ClickedToEnableSelectionScreen");
        // Screens are numbered 2 for selection, 3 for the physician program and 4 for patient
        // history.
        Assert.Equal(2, scene.Script.CurrentlyDisplayingScreen);
        scene.Run("click ShowPhysicianProgram");
        Assert.Equal(3, scene.Script.CurrentlyDisplayingScreen);
        Assert.False(scene.Script.ConnectDevice.activeSelf);
        Assert.True(scene.Script.PatientID_Container.activeSelf);
        scene.Run("click ShowPatientHistory");
        Assert.Equal(4, scene.Script.CurrentlyDisplayingScreen);
        Assert.False(scene.Script.PatientID_Container.activeSelf);
        // The container is shown by hand first, so the back button's hiding of it can be observed.
        scene.Script.PhysicianProgramContainer.SetActive(true);
        scene.Run("click ClickedBackButton");
        Assert.False(scene.Script.PhysicianProgramContainer.activeSelf);

        scene = App.Start(noDevice: true);
        scene.Run("type iPatientID 12345");
        // The stimulation area is shown by hand so the patient button's reset of it can be
        // observed.
        scene.Script.Stimulation_Container.SetActive(true);
        scene.Run("click ClickedPatientButton");
        Assert.Equal("", scene.Script.InputField_PatientID.text);
        Assert.False(scene.Script.Stimulation_Container.activeSelf);
        }

    [Fact]
    public void BurstButtonsSwap()
        {
        Scene scene = App.Start(noDevice: true);
        scene.Run("click ButtonBurstOff_Clicked");
        Assert.True(scene.Script.ButtonBurstOn.activeSelf);
        Assert.False(scene.Script.ButtonBurstOff.activeSelf);
        scene.Run("click ButtonBurstOn_Clicked");
        Assert.False(scene.Script.ButtonBurstOn.activeSelf);
        Assert.True(scene.Script.ButtonBurstOff.activeSelf);
        }

    [Fact]
    public void ValuesAreReadFromTheLastAnswer()
        {
        Scene scene = App.Start(noDevice: true);
        // Before any answer, the saved JSON holds fDuration 0.
        Assert.Contains("\"fDuration\":0", scene.Run("click SaveToJSONString"));

        scene.Run("click ReadCompleteString {\"iDeviceSerialNum\":\t442,\"fCurrentSensed\":\t3}");
        // A value is found after the quoted key and a tab, and it ends at a comma. fCurrentSensed
        // is last, before the closing brace, so it yields an empty string.
        Assert.Equal("442", scene.Run("click GetValueFromJSON iDeviceSerialNum"));
        Assert.Equal("", scene.Run("click GetValueFromJSON fCurrentSensed"));
        Assert.Equal("", scene.Run("click GetValueFromJSON iFirmwareVersion"));
        scene.Run("click ReadCompleteString iDeviceSerialNum\t442,");
        // Without quotes around the key, the lookup finds nothing.
        Assert.Equal("", scene.Run("click GetValueFromJSON iDeviceSerialNum"));
        // TextFollowing returns what follows the first match, and null when the marker is absent
        // or the text is empty.
        Assert.Equal("c", SPUPTestScriptSimple.TextFollowing("abc", "b"));
        Assert.Null(SPUPTestScriptSimple.TextFollowing("abc", "x"));
        Assert.Null(SPUPTestScriptSimple.TextFollowing("", "b"));
        }

    [Fact]
    public void PluggedDevicesAreLogged()
        {
        Scene scene = App.Start(otherDevice: true);
        scene.Run("click LogConnectedDeviceList");
        // Each plugged device is logged with its name and port.
        Assert.Contains("DeviceName:SN2002 Port:/dev/ttyUSB1", App.Log());
        Assert.Contains("DeviceName:SN1001 Port:/dev/ttyUSB0", App.Log());
        }

    [Fact]
    public void StringConversionPrintsTheLeadingHexValue()
        {
        Scene scene = App.Start(noDevice: true);
        StringWriter output = new StringWriter();
        TextWriter console = Console.Out;
        Console.SetOut(output);
        scene.Run("click StringConversion 1A zz");
        Console.SetOut(console);
        // Only the leading hex part "1A " is converted, giving 26, and the trailing "zz" is
        // dropped.
        Assert.Contains("'1A zz' --> '1A ' --> 26", output.ToString());
        }

    [Fact]
    public void DateAndFirmwareRequestsAreAnswered()
        {
        Scene scene = App.Ready();
        // ReadResponse counts device answers, and the three requests below must add exactly three.
        int answers = scene.Script.ReadResponse;
        // An old clock makes the date sync visible as a change of year.
        scene.Stimulator.ClockAtGameStart = new DateTime(2001, 1, 1);
        scene.Run("click Sequence_DEVICE_DATE_SYNCHRONIZE");
        Assert.Equal(DateTime.Now.Year, scene.Stimulator.ClockAtGameStart.Year);

        scene.Run("click Sequence_DEVICE_GET_FIRMWARE");
        scene.Run("wait 0.05");
        Assert.Equal("107", scene.Run("click GetValueFromJSON iFirmwareVersion"));
        scene.Run("click Sequence_DEVICE_GET_DATE");
        scene.Run("wait 0.05");
        // The date answer is logged as payload type 3 with the current year.
        Assert.Contains("{\"PayloadType\":3,\"DateTime\":\"" + DateTime.Now.Year, App.Log());
        Assert.Equal(answers + 3, scene.Script.ReadResponse);
        }
}
