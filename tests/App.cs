using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using UnityEngine;
using Xunit;

// The engine's objects are static: one scene at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Starts the app as the start does, each in a data folder of its own.
static class App
{
    public static Scene Start(bool manufacturing = false, bool otherDevice = false, bool noDevice = false)
        {
        return new Scene(manufacturing, otherDevice, noDevice, Path.Combine(Path.GetTempPath(), "spup-tests", Guid.NewGuid().ToString()));
        }

    // The stimulator found, initialized and ready.
    public static Scene Ready(bool manufacturing = false)
        {
        Scene scene = Start(manufacturing);
        scene.Run("wait 6");
        Assert.True(scene.Script.Flag_DeviceReady);
        return scene;
        }

    // The physician program with patient 12345 chosen.
    public static Scene WithPatient()
        {
        Scene scene = Ready();
        scene.Run("click ShowPhysicianProgram");
        scene.Run("type iPatientID 12345");
        return scene;
        }

    // How many requests of this payload type the stimulator has received.
    public static int Sent(this Scene scene, SPUPTestScriptSimple.DataType payloadType)
        {
        return scene.Stimulator.Received.Count(r => JsonDocument.Parse(r).RootElement.GetProperty("PayloadType").GetInt32() == (int)payloadType);
        }

    public static string Log()
        {
        return File.ReadAllText(Path.Combine(Application.persistentDataPath, "LogFile.txt"));
        }
}
