// The host's part: builds the scene in code (what the engine's scene file would hold), runs its
// frames and hands the user's input to the script.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using SerialPortUtility;
using UnityEngine;
using UnityEngine.UI;


//-------------------------------------------------
public class Scene
{
    // Input fields that the code finds by name are named after the value they hold.
    static Dictionary<string, string> ObjectNames = new Dictionary<string, string>
        {
        { "InputField_PatientID", "iPatientID" },
        { "InputField_Current", "fTargetCurrent" },
        { "InputField_Frequency", "fFrequency" },
        { "InputField_PulseWidth", "fPulseWidth" },
        { "InputField_Duration", "fDuration" },
        };

    // Hidden until the script shows them.
    static string[] HiddenAtLoad = { "PatientHistoryContainer", "DatePickerContainer", "ButtonBurstOn", "ButtonPauseYellow" };

    /// <summary>
    /// The component that every "click" calls by method name and that "type" reports to through
    /// InputField_OnEndEdit; it is set up by AddFieldObjects before the first frame.
    /// </summary>
    public SPUPTestScriptSimple Script;
    /// <summary>
    /// Plugged in at construction unless noDevice is set; "plug" and "unplug" move it in and out of
    /// SerialPortUtilityPro.Plugged, and its Received list records every request the app sent it.
    /// </summary>
    public StandInDevice Stimulator = new StandInDevice("EarStim", 1001, "/dev/ttyUSB0");
    /// <summary>
    /// Every object this scene created, in creation order, which is the order Show lists them in.
    /// </summary>
    List<GameObject> Objects = new List<GameObject>();


    //-------------------------------------
    // Builds the scene and runs its first frame (Awake and Start).
    public Scene(bool manufacturing, bool otherDevice, bool noDevice, string dataFolder)
        {
        // Makes "wait 0.5" parse and makes numbers print with a dot, whatever the machine's locale
        // is.
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        // The engine's objects and the plugged devices are static, so a second Scene would
        // otherwise find the first one's objects by name and start past frame 0, skipping Awake
        // and Start.
        FrameLoop.Clear();
        SerialPortUtilityPro.Plugged.Clear();
        // The folder is made absolute and created here because LogOut appends to a file in it and
        // does not create folders.
        Application.persistentDataPath = Path.GetFullPath(dataFolder);
        Directory.CreateDirectory(Application.persistentDataPath);

        if(manufacturing)
            {
            Add("Text_ManufacturingApp");
            }
        Script = Add("SPUPTestScriptSimple").AddComponent<SPUPTestScriptSimple>();
        AddFieldObjects(Script);
        AddFieldObjects(Add("TreatmentsManager").AddComponent<TreatmentsManager>());
        Add("ButtonManager").AddComponent<ButtonManager>();
        // Camera_Container is only set by AddFieldObjects(Script) above, so this line has to come
        // after it.
        Add("LogFileManager").AddComponent<LogFileManager>().RawImage_CameraTexture = Script.Camera_Container.AddComponent<RawImage>();
        foreach(string name in new[] { "iDeviceSerialNum", "iPatientID_ViewPatientHistory", "Avg. Intensity" })
            {
            Add(name).AddComponent<InputField>();
            }
        // GameObject.Find sees only active objects, so each name must have been created above; an
        // unknown name gives null and throws. This runs before the first frame, so Awake and Start
        // already see these objects hidden.
        foreach(string name in HiddenAtLoad)
            {
            GameObject.Find(name).SetActive(false);
            }
        // The port component comes from AddFieldObjects; each complete line the port reads reaches
        // ReadCompleteString.
        Script.serialPort.ReadCompleteEvent += Script.ReadCompleteString;

        // The other device goes in first, so it comes first in the device list and the stimulator
        // second.
        if(otherDevice)
            {
            SerialPortUtilityPro.Plugged.Add(new StandInDevice("GPS Receiver", 2002, "/dev/ttyUSB1"));
            }
        if(noDevice == false)
            {
            SerialPortUtilityPro.Plugged.Add(Stimulator);
            }
        // Frame 0 runs every Awake, then every Start, with the devices already plugged in.
        FrameLoop.RunFrame();
        }

    GameObject Add(string name)
        {
        // The constructor also registers the object for GameObject.Find; Objects keeps only this
        // scene's objects for Show.
        GameObject gameObject = new GameObject(name);
        Objects.Add(gameObject);
        return gameObject;
        }

    // One object for each GameObject and component field of the owner, named after the field.
    void AddFieldObjects(Component owner)
        {
        // Only public instance fields are used; a field of type GameObject gets a bare object, a
        // component field gets an object carrying that component, and fields of any other type are
        // skipped.
        foreach(FieldInfo field in owner.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
            // A field named in ObjectNames takes the mapped name: InputField_PatientID becomes the
            // object "iPatientID", so "type iPatientID 12345" finds it.
            string name = ObjectNames.GetValueOrDefault(field.Name, field.Name);
            if(field.FieldType == typeof(GameObject))
                {
                field.SetValue(owner, Add(name));
                }
            else if(typeof(Component).IsAssignableFrom(field.FieldType))
                {
                field.SetValue(owner, Add(name).AddComponent(field.FieldType));
                }
            }
        }


    //-------------------------------------
    // Runs one command line and returns what it prints, or null.
    public string Run(string line)
        {
        // With at most three parts, the third keeps its spaces: "type iPatientID 12 34" gives
        // "type", "iPatientID" and "12 34".
        string[] words = line.Trim().Split(' ', 3);
        switch(words[0])
            {
            case "wait":
                // Seconds become whole frames at 1/60 second each: "wait 6" runs 360 frames and
                // "wait 0.01" runs one; anything under half a frame runs none.
                for(int frame = (int)Math.Round(double.Parse(words[1]) / Time.deltaTime); frame > 0; frame--)
                    {
                    FrameLoop.RunFrame();
                    }
                return null;
            case "click":
                // An unknown name gives null, and Invoke then throws; Program prints the error.
                MethodInfo method = typeof(SPUPTestScriptSimple).GetMethod(words[1]);
                // The third word is the only argument, so the method must take one string, or none
                // when no third word is given.
                object result = method.Invoke(Script, words.Length > 2 ? new object[] { words[2] } : null);
                // A void method returns null, so nothing is printed.
                return result?.ToString();
            case "type":
                // A Text with no input field (the ten-key's display) only takes the text, as the keypad's keys do.
                GameObject typedObject = GameObject.Find(words[1]);
                // An unknown or hidden name gives null here and throws.
                InputField inputField = typedObject.GetComponent<InputField>();
                string typed = words.Length > 2 ? words[2] : "";
                if(inputField == null)
                    {
                    typedObject.GetComponent<Text>().text = typed;
                    return null;
                    }
                inputField.text = typed;
                Script.InputField_OnEndEdit(words[1]);
                return null;
            case "plug":
                // Removing first keeps a repeated plug from adding the stimulator twice, and it
                // puts the stimulator last in the list.
                SerialPortUtilityPro.Plugged.Remove(Stimulator);
                SerialPortUtilityPro.Plugged.Add(Stimulator);
                return null;
            case "unplug":
                // The port notices this in its next Update and sets Flag_DeviceDisconnected.
                SerialPortUtilityPro.Plugged.Remove(Stimulator);
                return null;
            case "show":
                return Show();
            }
        return "unknown command: " + line;
        }


    //-------------------------------------
    // Each active object with its text, the progress bar's value and the photo's byte count.
    string Show()
        {
        StringBuilder screen = new StringBuilder();
        // Hidden objects are left out; the rest come in creation order.
        foreach(GameObject gameObject in Objects.Where(o => o.activeSelf))
            {
            screen.Append(gameObject.name);
            // When an object has both a Text and an InputField, the Text's text is shown.
            string text = gameObject.GetComponent<Text>()?.text ?? gameObject.GetComponent<InputField>()?.text;
            if(text != null)
                {
                // Line breaks are escaped so that each object stays on one output line.
                screen.Append(": " + text.Replace("\n", "\\n"));
                }
            ProgressBar bar = gameObject.GetComponent<ProgressBar>();
            if(bar != null)
                {
                // For example, 50 prints as "50" and 33.33 prints as "33.3".
                screen.Append(": " + bar.BarValue.ToString("0.#"));
                }
            RawImage picture = gameObject.GetComponent<RawImage>();
            if(picture != null)
                {
                Texture2D photo = picture.texture as Texture2D;
                // A picture with no texture, or with a texture that is not a Texture2D, counts as
                // 0 bytes.
                screen.Append(" (photo: " + (photo == null ? 0 : photo.bytes.Length) + " bytes)");
                }
            screen.AppendLine();
            }
        // Drops the final line break; with no active objects the result is an empty string, not
        // null.
        return screen.ToString().TrimEnd();
        }
}
