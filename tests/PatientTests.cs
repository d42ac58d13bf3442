/*
 * Covers how a typed patient ID is formatted, sent and used to find the patient's folder and
 * photo. It also covers range and step rules for the target current and the manufacturing serial
 * number entry. Tests start from App.Start, App.Ready or App.WithPatient and check the UI fields,
 * the fake device's values and the counts returned by scene.Sent.
 */
using System.IO;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class PatientTests
{
    [Fact]
    public void PatientPhotoIsLoadedThenClearedAndThePayloadLogged()
        {
        Scene scene = App.Start(noDevice: true);
        Directory.CreateDirectory(Path.Combine(Application.persistentDataPath, "12-345"));
        // The folder and file are named with the formatted ID, so typing 12345 must produce
        // "12-345" for the photo to be found.
        File.WriteAllBytes(Path.Combine(Application.persistentDataPath, "12-345", "12-345.jpg"), new byte[] { 0xFF, 0xD8, 7 });
        RawImage picture = scene.Script.Camera_Container.GetComponent<RawImage>();

        scene.Run("type iPatientID 12345");
        // The texture holds exactly the bytes of the file written above.
        Assert.Equal(new byte[] { 0xFF, 0xD8, 7 }, ((Texture2D)picture.texture).bytes);

        // An ID with no photo file clears the picture.
        scene.Run("type iPatientID 7");
        Assert.Null(picture.texture);
        // The log line starts with a time that has milliseconds, followed by the payload of the
        // first entry, type 5, carrying the numeric ID.
        Assert.Matches(@"\d\d:\d\d:\d\d\.\d{3} Sending payload: {""PayloadType"": 5,""iPatientID"": 12345}\n", App.Log());
        }

    [Fact]
    public void FirstTreatmentCreatesThePatientFolder()
        {
        Scene scene = App.WithPatient();
        scene.Run("click Sequence_DEVICE_START_TREATMENT");
        // The patient folder is created on the first treatment start.
        Assert.True(Directory.Exists(Path.Combine(Application.persistentDataPath, "12-345")));
        }

    [Fact]
    public void HistoryEntryOpensTheHistoryScreen()
        {
        Scene scene = App.Start(noDevice: true);
        scene.Run("type iPatientID_ViewPatientHistory 42");

        Assert.True(scene.Script.PatientHistoryContainer.activeSelf);
        // The history screen is number 4, and it hides both the startup screen and the tab area.
        Assert.Equal(4, scene.Script.CurrentlyDisplayingScreen);
        Assert.False(scene.Script.StartupScreen.activeSelf);
        Assert.False(scene.Script.TabArea.activeSelf);
        }

    [Fact]
    public void PatientIdIsShownSentOnceAndRestoredFromABadEntry()
        {
        Scene scene = App.WithPatient();
        Assert.Equal("12-345", scene.Script.InputField_PatientID.text);
        Assert.Equal(1, scene.Sent(SPUPTestScriptSimple.DataType.Write_iPatientID));
        Assert.Equal(12345, scene.Stimulator.iPatientID);
        // Once a patient is set, these default stimulation values are filled in and the
        // stimulation area is shown.
        Assert.Equal("130", scene.Script.InputField_Frequency.text);
        Assert.Equal("100", scene.Script.InputField_PulseWidth.text);
        Assert.Equal("40", scene.Script.InputField_Duration.text);
        Assert.True(scene.Script.Stimulation_Container.activeSelf);

        scene.Run("type iPatientID 12345");
        Assert.Equal(1, scene.Sent(SPUPTestScriptSimple.DataType.Write_iPatientID));

        scene.Run("type iPatientID abc");
        // A non-numeric entry restores the previous ID, here as the plain number rather than the
        // hyphenated form.
        Assert.Equal("12345", scene.Script.InputField_PatientID.text);

        scene.Run("type Text_TenKey 7");
        scene.Run("click Clicked_TenKeyEnter");
        // The ten-key entry 7 is padded to five digits and shown as "00-007". It also reaches the
        // device and closes the keypad.
        Assert.Equal("00-007", scene.Script.InputField_PatientID.text);
        Assert.Equal(7, scene.Stimulator.iPatientID);
        Assert.False(scene.Script.TenKey.activeSelf);
        }

    [Fact]
    public void TargetCurrentIsCappedAtTenAndKeptOnABadEntry()
        {
        Scene scene = App.WithPatient();
        scene.Run("type fTargetCurrent 12");
        // Typing 12 is capped at 10 in the current device, on the fake device and in the field,
        // which shows one decimal place.
        Assert.Equal(10, scene.Script.CurrentDevice.fTargetCurrent);
        Assert.Equal(10, scene.Stimulator.fTargetCurrent);
        Assert.Equal("10.0", scene.Script.InputField_Current.text);

        scene.Run("type fTargetCurrent high");
        Assert.Equal(10, scene.Script.CurrentDevice.fTargetCurrent);
        Assert.Equal("10.0", scene.Script.InputField_Current.text);
        }

    [Fact]
    public void UpAndDownStepByHalfBelowTwo()
        {
        Scene scene = App.WithPatient();
        scene.Run("type fTargetCurrent 1.8");
        scene.Run("click ButtonUp fTargetCurrent");
        // At 1.8 the up step is 0.5, giving 2.3. At exactly 2.0 the down step is also 0.5, giving
        // 1.5, which is sent to the device too.
        Assert.Equal("2.3", scene.Script.InputField_Current.text);

        scene.Run("type fTargetCurrent 2.0");
        scene.Run("click ButtonDown fTargetCurrent");
        Assert.Equal("1.5", scene.Script.InputField_Current.text);
        Assert.Equal(1.5f, scene.Stimulator.fTargetCurrent);
        }

    [Fact]
    public void ManufacturingSerialNumberReachesTheDeviceAndStopsTheFlashing()
        {
        Scene scene = App.Ready(manufacturing: true);
        bool flashing = scene.Script.SerialNumberFlashingFrame.activeSelf;
        scene.Run("wait 1");
        // The frame blinks, so its visibility changes within one second.
        Assert.NotEqual(flashing, scene.Script.SerialNumberFlashingFrame.activeSelf);

        scene.Run("click ButtonUp iDeviceSerialNum");
        // Starting from 0, one up step gives 1 in the field and on the device.
        Assert.Equal("1", GameObject.Find("iDeviceSerialNum").GetComponent<InputField>().text);
        Assert.Equal(1, scene.Stimulator.iDeviceSerialNum);

        scene.Run("type iDeviceSerialNum 123456788");
        scene.Run("click ButtonUp iDeviceSerialNum");
        scene.Run("wait 2");
        // 123456788 plus one step reaches the device as 123456789, and the flashing stops once the
        // number is stored.
        Assert.Equal(123456789, scene.Stimulator.iDeviceSerialNum);
        Assert.False(scene.Script.SerialNumberFlashingFrame.activeSelf);
        }
}
