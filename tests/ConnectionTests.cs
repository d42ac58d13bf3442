/*
 * Checks how the app finds, reads and loses the stimulator over a simulated serial link. Each test
 * starts a scene through App and advances it with scripted commands such as "wait", "plug" and
 * "unplug". It then reads status texts, flags and containers on scene.Script, or the fake device
 * through scene.Stimulator and SerialPortUtilityPro.Plugged.
 */
using SerialPortUtility;
using Xunit;

public class ConnectionTests
{
    [Fact]
    public void PhysicianAppWithNoDeviceSaysSoThenFindsNone()
        {
        // The first status text is set as soon as the scene starts, but Text_Status3 only reports
        // the failed search after about two seconds.
        Scene scene = App.Start(noDevice: true);
        Assert.False(scene.Script.Flag_IsManufacturingApp);
        Assert.Equal("No devices connected", scene.Script.Text_Status.text);

        scene.Run("wait 2");
        Assert.Contains("Text_Status3: No Devices found", scene.Run("show"));
        }

    [Fact]
    public void ManufacturingAppStartsWithPatientIdHidden()
        {
        Scene scene = App.Start(manufacturing: true, noDevice: true);
        Assert.True(scene.Script.Flag_IsManufacturingApp);
        Assert.False(scene.Script.PatientID_Container.activeSelf);
        }

    [Fact]
    public void ConnectsAndShowsWhatTheDeviceAnswered()
        {
        Scene scene = App.Start();
        // The serial number is set on the fake device before waiting, so the 442 shown on
        // Text_Serial must come from the device's answer.
        scene.Stimulator.iDeviceSerialNum = 442;
        scene.Run("wait 6");

        string screen = scene.Run("show");
        Assert.Contains("Text_Status: EarStim Device Connected", screen);
        Assert.Contains("Text_Status2: EarStim Device Ready", screen);
        Assert.Contains("Text_Serial: 442", screen);
        // Firmware, battery, voltage and current are the fake device's answers, printed with the
        // units and suffixes asserted below.
        Assert.Contains("Text_FirmwareVersion: 107", screen);
        Assert.Contains("Text_BatteryStatus: 87.5%", screen);
        Assert.Contains("Text_OutputVoltage: 0.5 v", screen);
        Assert.Contains("Text_Current: 1 ma", screen);
        }

    [Fact]
    public void AnotherDeviceIsAskedItsNameAndPassedOver()
        {
        Scene scene = App.Start(otherDevice: true);
        scene.Run("wait 8");

        // The other device received exactly one message.
        Assert.Single(SerialPortUtilityPro.Plugged[0].Received);
        Assert.Contains("DeviceNotFound()", App.Log());
        // The stimulator still becomes ready, so the search goes past the device that did not
        // answer as expected.
        Assert.True(scene.Script.Flag_DeviceReady);
        }

    [Fact]
    public void SearchGoesOnUntilTheStimulatorIsPluggedIn()
        {
        Scene scene = App.Start(noDevice: true);
        scene.Run("wait 4");
        Assert.Equal("No Devices found", scene.Script.Text_Status3.text);

        // The search is still running after four seconds, so plugging in later is enough for it to
        // connect.
        scene.Run("plug");
        scene.Run("wait 6");
        Assert.True(scene.Script.Flag_DeviceReady);
        }

    [Fact]
    public void UnpluggedWhileReadyClearsThePatientAndConnectsAgain()
        {
        Scene scene = App.WithPatient();
        // Unplugging from the ready, patient-loaded state needs only a tenth of a second to reset
        // the screen.
        scene.Run("unplug");
        scene.Run("wait 0.1");

        Assert.Equal("Device disconnected", scene.Script.Text_Status.text);
        Assert.Equal("", scene.Script.InputField_PatientID.text);
        Assert.False(scene.Script.VariableInputs_Container.activeSelf);
        Assert.False(scene.Script.Stimulation_Container.activeSelf);
        // The sync label falls back to its three-line default text.
        Assert.Equal("Patient\nTreatment\nSync", TreatmentsManager.instance.Text_PatientTreatmentSync.text);

        scene.Run("plug");
        scene.Run("wait 6");
        Assert.Equal("EarStim Device Ready", scene.Script.Text_Status2.text);
        }
}
