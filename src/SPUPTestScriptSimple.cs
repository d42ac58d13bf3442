/*
 * Drives a serial-connected stimulation device from a Unity UI: a polled state machine finds and
 * identifies the device, initializes it, then starts, pauses, stops and reads back treatments,
 * while input-field handlers turn user edits into JSON write commands. The ClockTimer_Seconds
 * coroutine raises ClockTimer_TenthsOfASecond every 0.1 s, and LateUpdate runs one step of the
 * switch on Sequence once that timer passes TenthsOfASecondDelay and more than four frames have
 * gone by. Each step sets Sequence, often through Sequence_IncrementToNextFunction, and some set
 * the timer negative to wait longer. Replies arrive through ReadCompleteString, which records them
 * and calls the waiting step for the current Sequence directly. Outgoing commands are JSON objects
 * whose PayloadType is the int value of a DataType member. Flags such as Flag_DeviceConnected,
 * Flag_DeviceReady, Flag_PatientID_Selected and Flag_TreatmentRunning are shared by all of these
 * paths and decide which UI containers are shown.
 */
using System.Collections;
using System.Collections.Generic;
using System;
using UnityEngine;
using UnityEngine.SceneManagement;
using SerialPortUtility;
using UnityEngine.UI;
using System.Linq;



//-------------------------------------------------
public class SPUPTestScriptSimple : MonoBehaviour
{
    //-----------------------------------
    public enum DataType
    {
        /// <summary>
        /// Each member's int value is sent to the device as PayloadType, so order matters: members
        /// count up from 0 (Initialize_DeviceSettingValues = 0, Write_DeviceDateTime = 4,
        /// Write_iPatientID = 5, Write_iDeviceSerialNum = 6, Write_fTargetCurrent = 12,
        /// Read_EarstimIdentify = 20, Write_StartTreatment = 21). Inserting or reordering a member
        /// changes every code after it.
        /// </summary>
        Initialize_DeviceSettingValues,
        Read_DeviceSettingValue,
        Write_DeviceSettingValue,
        Read_DeviceDateTime,
        Write_DeviceDateTime,
        Write_iPatientID,
        Write_iDeviceSerialNum,
        Write_iTimestampDelay,
        Write_fVoltage,
        Write_fFrequency,
        Write_fPulseWidth,
        Write_fDuration,
        Write_fTargetCurrent,

        Read_iPatientID,
        Read_iDeviceSerialNum,
        Read_iTimestampDelay,
        Read_iFirmwareVersion,
        Read_fVoltageSensed,
        Read_fCurrentSensed,
        Read_fReadBatteryStatus,
        Read_EarstimIdentify,

        Write_StartTreatment,
        Read_TreatmentDateTimes,
        Write_StopTreatment,
        Write_PauseTreatment,
        Write_ResumeTreatment,
        Read_NextBlockTreatmentData,
        Write_ClearTreatmentRecords,

        Read_MeasuredData,
        Write_SetShamMode,
        Read_ErrorLog,
        Write_ClearErrorLog,
        Read_NextBlockTreatmentPauses,
        Read_TreatmentByDateTime,
        Read_NextBlockErrorLog,

        /// <summary>
        /// Pinned at 100, so adding members above does not change its value unless they reach 100.
        /// </summary>
        UnknownCommand = 100
    };


    //-----------------------------------
    public enum SequenceOfEvents
    {
        /// <summary>
        /// Sequence holds one of these as an int, and Sequence_IncrementToNextFunction adds one to
        /// it, so steps that advance that way depend on this order: DEVICE_LIST_SEARCH (1) leads to
        /// DEVICE_REQUEST_NAME (2), DEVICE_READY (8) leads to DEVICE_READ_MEASURED_DATA (9),
        /// DEVICE_PAUSE_TREATMENT (12) leads to DEVICE_WAIT_FOR_TREATMENT_PAUSED (13). Reordering
        /// members changes where those steps lead.
        /// </summary>
        DISCONNECTED,
        DEVICE_LIST_SEARCH,
        DEVICE_REQUEST_NAME,
        DEVICE_WAIT_FOR_NAME,
        DEVICE_EARSTIM_FOUND,
        DEVICE_CONNECTED,
        DEVICE_REQUEST_INITIALIZE,
        DEVICE_WAIT_FOR_INITIALIZE,
        DEVICE_READY,
        DEVICE_READ_MEASURED_DATA,
        DEVICE_START_TREATMENT,
        DEVICE_TREATMENT_RUNNING,
        DEVICE_PAUSE_TREATMENT,
        DEVICE_WAIT_FOR_TREATMENT_PAUSED,
        DEVICE_STOP_TREATMENT,
        DEVICE_WAIT_FOR_TREATMENT_STOPPED,
        DEVICE_READ_TREATMENT_DATETIMES,
        DEVICE_WAIT_FOR_TREATMENT_DATETIMES,
        DEVICE_READ_NEXT_BLOCK_TREATMENT_DATA,
        DEVICE_WAIT_FOR_NEXT_BLOCK_TREATMENT_DATA,
        DEVICE_WRITE_PATIENTID,
        DEVICE_WAIT_FOR_WRITE_PATIENTID,
        DEVICE_WRITE_SERIALNUM,
        DEVICE_WAIT_FOR_WRITE_SERIALNUM
    };


    //-----------------------------------
    public class DeviceSettingValues
    {
        /// <summary>
        /// CurrentDevice of this type is passed whole to serialPort.WriteJSON in
        /// Sequence_DEVICE_REQUEST_INITIALIZE and serialized by SaveToJSONString with JsonUtility,
        /// which uses the public field names as keys, so renaming a field changes the JSON sent.
        /// </summary>
        public float fVoltage;
        public float fMainPulseFrequency;
        public float fMainPulseWidth;
        public int iMainPulseCount;
        public float fDuration;
        public float fBurstPulseFrequency;
        public float fBurstPulseWidth;
        public int iBurstPulseCount;
        public float fMainToBurstDelay;

        /// <summary>
        /// Holds a DataType value as an int; Start and Sequence_DEVICE_REQUEST_INITIALIZE set it to
        /// Initialize_DeviceSettingValues, which is 0.
        /// </summary>
        public int PayloadType;

        public int iFirmwareVersion;
        public int iPatientID;
        public int iDeviceSerialNum;
        public float iTimestampDelay;
        public float fTargetCurrent;
        public int iNumTreatmentRecords;

	    //// signal sensing
	    public float fVoltageSensed;
	    public float fCurrentSensed;
	    public float fReadBatteryStatus;
    };


    //-----------------------------------
    public class TreatmentRecord
    {
        /// <summary>
        /// Here PayloadType is typed as DataType, unlike the int field of the same name in
        /// DeviceSettingValues.
        /// </summary>
        public DataType PayloadType;
        public int TabletConnected;
        public float fTreatmentDuration;
        public float fReadBatteryStatusAtStart;
        public float fReadBatteryStatusAtEnd;
        public System.DateTime dateTime;
        public int iNumSamples;
        public TreatmentSamples[] TreatmentSamples;
        public TreatmentPauses[] TreatmentPauses;
    };


    //-----------------------------------
    // Type of pause
    public enum TypeOfPause
        {
        USER_INTERRUPTION,
        TABLET_PAUSE
        };


    public class TreatmentPauses
    {
        public int				NumTreatmentPauses;					// up to 8 interruptions
		public TypeOfPause		TypeOfPause;
		public System.DateTime[]	DateTimesPaused;						// time when interruption started
        public System.DateTime[]	DateTimesResumed;					    // time when interruption ended
    };


    //-----------------------------------
    public enum SampleTriggeredFrom
        {
        TIMER_INITIATED,
        USER_PRESSED_PLUS,
        USER_PRESSED_MINUS
        };


    public class TreatmentSamples
    {
		public  SampleTriggeredFrom TriggeredFrom;
		public float 		fVoltageSensed;
		public float 		fCurrentSensed;
	};

	DeviceSettingValues ResponseValues = new DeviceSettingValues();
	TreatmentRecord ResponseTreatmentRecord = new TreatmentRecord();

	/// <summary>
	/// The app's working copy of the device settings: UI handlers write to it and then send the
	/// changed field, Sequence_DEVICE_REQUEST_INITIALIZE fills it, and
	/// InitializeDeviceSettingValues zeroes parts of it once per connection.
	/// </summary>
	public DeviceSettingValues CurrentDevice = new DeviceSettingValues();

    public DeviceSettingValues CurrentDeviceResponse = new DeviceSettingValues();

    /// <summary>
    /// Every command goes out through this component, the device search reads its OpenMethod, and
    /// LateUpdate polls its Flag_DeviceDisconnected every frame.
    /// </summary>
    public SerialPortUtilityPro serialPort;

    /// <summary>
    /// Screen number that gates UI work: 1 after a disconnect, 2 from
    /// ClickedToEnableSelectionScreen, 3 from ShowPhysicianProgram, 4 from ShowPatientHistory.
    /// SetInputFieldToVariable does nothing below 3, and Sequence_DEVICE_READY shows
    /// PatientID_Container only on 3.
    /// </summary>
    public int CurrentlyDisplayingScreen = 1;

    public string outputstr;
    /// <summary>
    /// Counts every string handed to ReadCompleteString.
    /// </summary>
    public int ReadResponse;
    /// <summary>
    /// Raised by ClockTimer_Seconds every 0.1 s and zeroed each time LateUpdate runs a step, which
    /// needs it above 3. Negative values add delay: from 0 the next step comes after four ticks,
    /// about 0.4 s; from -2 after six ticks, about 0.6 s; from -5 after nine, about 0.9 s.
    /// </summary>
    public int ClockTimer_TenthsOfASecond = 0;
    public int TenthsOfASecondDelay = 3;

    public ProgressBar ProgressBar;
    /// <summary>
    /// Percent of CurrentDevice.fDuration minutes elapsed, recomputed each running frame in
    /// LateUpdate. PreProgressBarPercentage keeps the last value written to ProgressBar so the bar
    /// is only set when it changes, and Sequence_DEVICE_TREATMENT_RUNNING reads it to stop at 100
    /// in the manufacturing app.
    /// </summary>
    public float ProgressBarPercentage = 0;
    public float PreProgressBarPercentage = 0;
    /// <summary>
    /// Taken when a treatment starts; LateUpdate copies it into ProgressBarDurationDateTime on the
    /// first running frame.
    /// </summary>
    public System.DateTime ProgressBarStartDateTime;
    public bool FlagUsingProgressBar = false;

    public GameObject ButtonStartGreen;
    public GameObject ButtonPauseYellow;
    public GameObject ButtonStopRed;
    public GameObject go_Text_Button_Start;
    public GameObject go_Text_Button_Pause;
    public GameObject go_Text_Button_Stop;
    public Text Text_Stimulating_Stopped;

    /// <summary>
    /// Switched on when a treatment starts and off in ResetVariablesForDisconnectOrStopMode; the
    /// triangle blinks in LateUpdate while stimulating.
    /// </summary>
    public GameObject ButtonStartLiteGreenBackground;
    public GameObject ButtonStartGreenTriangleLighter;

    public GameObject PatientID_Container;
    public GameObject VariableInputs_Container;
    public GameObject MeasuredData_Container;
    public GameObject Stimulation_Container;
    public GameObject Camera_Container;
    public GameObject SerialNumberFlashingFrame;
    public GameObject Serial_Firmware_Container;
    public GameObject ButtonBurstOn;
    public GameObject ButtonBurstOff;
    public GameObject StartupScreen;
    public GameObject TabArea;
    public GameObject PatientID_PatientHistory;
    public GameObject PatientID_PhysicianProgram;
    public GameObject WhenDoneContainer;

    public GameObject ButtonPatientHistory;
    public GameObject PatientIdFrameFlashing;
    //--

    public int iPatientID_ViewPatientHistory = 0;
    public InputField InputField_PatientID;
    public InputField InputField_Current;
    public InputField InputField_PulseWidth;
    public InputField InputField_Frequency;
    public InputField InputField_Duration;
    public Text Text_PatientID;
    public GameObject PatientID_Placeholder;

    public GameObject ConnectDevice;
    public GameObject DatePickerContainer;
    public GameObject PhysicianProgramContainer;
    public GameObject PatientHistoryContainer;
    public GameObject SelectionScreen_Container;
    public GameObject TenKey;
    public Text Text_TenKey;
    //--
    public bool Flag_IsManufacturingApp = false;
    public bool Flag_SerialNumberHasBeenSet = false;
    /// <summary>
    /// Frame counts for the two flashing frames in LateUpdate; a frame toggles once its count
    /// passes 50, so every 51 frames, which makes the blink rate follow the frame rate.
    /// </summary>
    int FrameCounter_FlashingSerialFrame = 0;
    int FrameCounter_FlashingPatientIdFrame = 0;
    public bool Flag_FlashingPatientIdFrame = true;
    /// <summary>
    /// Raised in Sequence_DEVICE_READY when the manufacturing app sees serial number 0, lowered
    /// when a serial number is entered or stepped, and cleared by each reset.
    /// </summary>
    bool Flag_FlashingSerialNumberFrame = false;

    /// <summary>
    /// Set in Awake; with more than one instance in a scene, the static points to the last one to
    /// wake.
    /// </summary>
    public static SPUPTestScriptSimple instance;
    /// <summary>
    /// Set when a valid patient ID is entered. Together with Flag_InitializedDeviceSettingValues it
    /// lets FillActiveFieldsWithDeviceValues load its defaults, and
    /// ResetVariablesForDisconnectOrStopMode clears both whenever the device is not both connected
    /// and ready.
    /// </summary>
    bool Flag_PatientID_Selected = false;
    bool Flag_InitializedDeviceSettingValues = false;


    /// <summary>
    /// Holds a SequenceOfEvents value as an int; LateUpdate switches on it, and ReadCompleteString
    /// compares it to decide which waiting step a reply belongs to.
    /// </summary>
    public int Sequence = 0;
    public bool DeviceEarStim_Found = false;
    public Text Text_Status;
    public Text Text_Status2;
    public Text Text_Status3;
    public Text Text_FirmwareVersion;
    public Text Text_Serial;
    public Text Text_BatteryStatus;
    public Text Text_BatteryTitle;
    public GameObject BatteryLowFrame;
    public Text Text_OutputVoltage;
    public Text Text_Current;

    public Text Text_TimeElapsed;
    public Text Text_Percent;

    public int deviceList_CurrentDeviceNumber = 0;
    public int deviceList_NumDevices = 0;


    public bool CurrentlyWaitingForResponse = false;
    string CurrentDeviceName = "";
    string CurrentDeviceDate = "";
    /// <summary>
    /// Set by ReadCompleteString and cleared whenever a request goes out or
    /// Sequence_IncrementToNextFunction runs, so true means a reply has come since the last step
    /// change.
    /// </summary>
    public bool ResponseReceived = false;
    /// <summary>
    /// Last reply text; GetValueFromJSON reads it, and the next-block wait step looks for DONE in
    /// it.
    /// </summary>
    string ResponseString = "";
    public bool Flag_DeviceConnected = false;
    public bool Flag_DeviceReady = false;


    /// <summary>
    /// ResetVariablesForDisconnectOrStopMode sets ProgressBarDurationDateTime to a year-2000 value
    /// as a marker; LateUpdate sees that year on the first running frame, replaces it with the
    /// start time and restarts the elapsed-time count.
    /// </summary>
    System.DateTime ProgressBarDurationDateTime;
    System.TimeSpan TimeSpanDuration;

    /// <summary>
    /// Index into the connected-device list tried next; DeviceNotFound raises it, and the
    /// DISCONNECTED case and DeviceDisconnected set it back to 0.
    /// </summary>
    int CurrentDevicelistNumberToTry = 0;
    

    //-------------------------------------
    //SaveToJSONString()
    public string SaveToJSONString()
        {
        // JsonUtility.ToJson writes the public fields of CurrentDevice under their field names.
        return (JsonUtility.ToJson(CurrentDevice));
        }


    //-------------------------------------
    //Awake()
    public void Awake()
        {
        // GameObject.Find only returns active objects, so the app runs as the manufacturing
        // variant only when that object is active as Awake runs.
        if(GameObject.Find("Text_ManufacturingApp") != null)
            {
            Flag_IsManufacturingApp = true;
            }
        
        instance = this;
        }

    
    //-------------------------------------
    //Start()
    public void Start()
        {
        Flag_PatientID_Selected = false;
        Flag_ActiveFieldsSetFromDeviceValues = false;

        // Working panels stay hidden until a device is ready and a patient ID is chosen; later
        // steps and LateUpdate turn them back on.
        VariableInputs_Container.SetActive(false);
        MeasuredData_Container.SetActive(false);
        Stimulation_Container.SetActive(false);

        // Only the non-manufacturing variant hides the selection, camera and physician panels
        // here; TenKey is optional and checked for null before use.
        if(Flag_IsManufacturingApp == false)
            {
            SelectionScreen_Container.SetActive(false);
            Camera_Container.SetActive(false);
            PhysicianProgramContainer.SetActive(false);
            if(TenKey != null)
                {
                TenKey.gameObject.SetActive(false);    
                }
            }
        else
            {
            PatientID_Container.SetActive(false);
            }

        
        Flag_DeviceConnected = false;
        Flag_DeviceReady = false;

        // Both device flags are false at this point, so the reset takes its full branch and brings
        // back the startup screen.
        ResetVariablesForDisconnectOrStopMode();

        ProgressBar.BarValue = ProgressBarPercentage;

        
        Text_Status.text = "No devices connected";
        Text_Status2.text = Text_Status3.text = "";

        if(Flag_IsManufacturingApp == false)
            {
            ConnectDevice.SetActive(true);
            }

        CurrentDevice.PayloadType = (int)DataType.Initialize_DeviceSettingValues;

        // Starts the 0.1 s tick that gates every state-machine step in LateUpdate; it is started
        // once and keeps running for the life of the object.
        StartCoroutine(ClockTimer_Seconds());

        LogFileManager.LogOut("SPUPTestScriptSimple: Start()");
        }


    //-------------------------------------
    //ClockTimer_Seconds()
    IEnumerator ClockTimer_Seconds()
    {
		
        // Has no exit; it ends only when Unity stops the coroutine, for example when the object is
        // destroyed. WaitForSeconds follows scaled time, so the tick slows with Time.timeScale.
        while(true)
		{
			ClockTimer_TenthsOfASecond ++ ;

            yield return new WaitForSeconds(.100f);
		}
	}


    //-------------------------------------
    //SetInputFieldToVariable()
    public void SetInputFieldToVariable(string inputFieldName, string valueStr)
        {
        // Acts only from screen 3 up. The containers are switched on first because GameObject.Find
        // does not see inactive objects, so a field inside a hidden container could not be found.
        if(CurrentlyDisplayingScreen >= 3)
            {
            MeasuredData_Container.SetActive(true);
            VariableInputs_Container.SetActive(true);

            // A missing object or component raises NullReferenceException inside this block, and
            // the catch turns it into a log line instead of an error.
            try
                {
                GameObject tempgo = GameObject.Find(inputFieldName);

                InputField inputfield = tempgo.GetComponent<InputField>();

                if(inputfield != null)
                    {
                    inputfield.text = valueStr;
                    }


                // Restores the normal colors after the value is filled in.
                inputfield.selectionColor = new Color32(245, 245, 245, 255);
                inputfield.textComponent.color = Color.black;
                }
            catch
                {
                Debug.Log("error: SetInputFieldToVariable(), inputFieldName=" + inputFieldName + ", valueStr=" + valueStr);
                }
            }
        
        }

    //-------------------------------------
    //InitializeDeviceSettingValues()

    public void InitializeDeviceSettingValues()
        {
        // Runs once per connection: it needs both device flags set and only
        // ResetVariablesForDisconnectOrStopMode clears Flag_InitializedDeviceSettingValues, so
        // later calls return at once.
        if(Flag_DeviceConnected == false || Flag_DeviceReady == false || Flag_InitializedDeviceSettingValues == true)
            {
            return;
            }

        // Overwrites values Sequence_DEVICE_REQUEST_INITIALIZE put into CurrentDevice: the sensed
        // readings go to 0, iPatientID 456 becomes 0, iTimestampDelay 10.2 becomes 10 and the
        // serial number becomes 0.
        CurrentDevice.fCurrentSensed = 0;
        CurrentDevice.fVoltageSensed = 0;
        CurrentDevice.fReadBatteryStatus = 0;

        // With fTargetCurrent 2 the '0.0 ma' format gives '2.0 ma'; screen 4 passes the screen
        // test in SetInputFieldToVariable.
        if(CurrentlyDisplayingScreen == 4)
            {
            SetInputFieldToVariable("Avg. Intensity", CurrentDevice.fTargetCurrent.ToString("0.0 ma"));
            }

        CurrentDevice.iNumTreatmentRecords = 0;
        CurrentDevice.iTimestampDelay = 10;

        CurrentDevice.iPatientID = 0;
        CurrentDevice.iFirmwareVersion = 0;
        CurrentDevice.iDeviceSerialNum = 0;

        Flag_InitializedDeviceSettingValues = true;

        return;
        }

        //---


    //-------------------------------------
    //StatusCrawl_AddText()
    public void StatusCrawl_AddText(string theTextToAdd)
        {
        if(Flag_DeviceReady == true)
            {
            Text_Status3.text = theTextToAdd;
            return;
            }
        if(Flag_DeviceConnected == true)
            {
            Text_Status2.text = Text_Status3.text;
            Text_Status3.text = theTextToAdd;
            return;
            }

        Text_Status.text = Text_Status2.text;
        Text_Status2.text = Text_Status3.text;
        Text_Status3.text = theTextToAdd;
        }

    //-------------------------------------
    //ClickedToEnableSelectionScreen()
    public void ClickedToEnableSelectionScreen()
        {
        CurrentlyDisplayingScreen = 2;
        }



    //-------------------------------------
    //ClickedPatientButton()
    public void ClickedPatientButton()
        {
        LogFileManager.LogOut("ClickedPatientButton()");
        
        //reset variables if DeviceConnected == false or  || Flag_DeviceReady == false
        if(this.Flag_DeviceConnected == false || this.Flag_DeviceReady == false)
            {
            // The two flags are logged as 0 or 1 only when a StartupScreen is assigned.
            if(StartupScreen != null)
                {
                int temp1_deviceconnected = 0;
                int temp2_deviceready = 0;
                if(this.Flag_DeviceConnected == true)
                    {
                    temp1_deviceconnected = 1;
                    }
                if(this.Flag_DeviceReady == true)
                    {
                    temp2_deviceready = 1;
                    }    


                LogFileManager.LogOut("ClickedPatientButton, DeviceConnected:" + temp1_deviceconnected.ToString() + ", DeviceRead:" + temp2_deviceready.ToString());
                }

            if(PatientID_PatientHistory != null)
                {
                PatientID_PatientHistory.gameObject.SetActive(true);
                }

            // Without a device that is both connected and ready, the patient ID and progress text
            // are cleared, status lines turn amber and every working panel is hidden.
            InputField_PatientID.text = "";
            Text_PatientID.text = "";
            Text_Percent.text = "";
            Text_Status.color = Text_Status2.color = new Color(0.717f, 0.717f, 0.000f);
            go_Text_Button_Start.SetActive(false);
            go_Text_Button_Pause.SetActive(false);
            go_Text_Button_Stop.SetActive(false);

            PatientID_Container.SetActive(false);
            VariableInputs_Container.SetActive(false);
            MeasuredData_Container.SetActive(false);
            Stimulation_Container.SetActive(false);
            Camera_Container.SetActive(false);

            Serial_Firmware_Container.SetActive(false);
            }

        // This test uses OR where the block above negates AND, so with a device connected but not
        // ready both blocks run: panels are first hidden and then shown again when
        // CurrentDevice.iPatientID is non-zero.
        if(this.Flag_DeviceConnected == true || Flag_DeviceReady == true)
            {
            if(CurrentDevice.iPatientID != 0)
                {
                PatientID_Container.SetActive(true);
                VariableInputs_Container.SetActive(true);
                MeasuredData_Container.SetActive(true);
                Stimulation_Container.SetActive(true);
                Camera_Container.SetActive(true);

                if(Flag_IsManufacturingApp == false)
                    {
                    this.Flag_FlashingPatientIdFrame = true;
                    }
                }
            }
        }

    //-------------------------------------
    //ClickedBackButton()
    public void ClickedBackButton()
        {
        PatientID_Container.gameObject.SetActive(false);
        DatePickerContainer.gameObject.SetActive(false);
        PhysicianProgramContainer.gameObject.SetActive(false);
        PatientHistoryContainer.gameObject.SetActive(false);
        
        }

    //-------------------------------------
    //ShowPatientHistory
    public void ShowPatientHistory()
        {
        CurrentlyDisplayingScreen = 4;
        PatientID_Container.gameObject.SetActive(false);
        }

    //-------------------------------------
    //ShowPhysicianProgram
    public void ShowPhysicianProgram()
        {
        // Screen 3 lets SetInputFieldToVariable act and lets Sequence_DEVICE_READY show
        // PatientID_Container.
        CurrentlyDisplayingScreen = 3;


        
        PatientID_Container.gameObject.SetActive(true);

        // The connect prompt follows Flag_DeviceReady alone.
        if(Flag_DeviceReady == true)
            {
            ConnectDevice.SetActive(false);
            }
        else
            {
            ConnectDevice.SetActive(true);
            }

        // Same clearing as ClickedPatientButton, except PatientID_Container and Camera_Container
        // keep their state.
        if(Flag_DeviceConnected != true || Flag_DeviceReady != true)
            {
            int temp1_deviceconnected = 0;
            int temp2_deviceready = 0;
            if(Flag_DeviceConnected == true)
                {
                temp1_deviceconnected = 1;
                }
            if(Flag_DeviceReady == true)
                {
                temp2_deviceready = 1;
                }    


            LogFileManager.LogOut("ShowPhysicianProgram(), DeviceConnected:" + temp1_deviceconnected.ToString() + ", DeviceRead:" + temp2_deviceready.ToString());
            


            InputField_PatientID.text = "";
            Text_PatientID.text = "";
            Text_Percent.text = "";
            Text_Status.color = Text_Status2.color = new Color(0.717f, 0.717f, 0.000f);
            go_Text_Button_Start.SetActive(false);
            go_Text_Button_Pause.SetActive(false);
            go_Text_Button_Stop.SetActive(false);

            VariableInputs_Container.SetActive(false);
            MeasuredData_Container.SetActive(false);
            Stimulation_Container.SetActive(false);

            Serial_Firmware_Container.SetActive(false);
            }
        }

    //-------------------------------------
    bool Flag_ActiveFieldsSetFromDeviceValues = false;

    /// <summary>
    /// Loads starting stimulation values into CurrentDevice and the matching fields once per
    /// selection cycle, only after device initialization and a patient ID. The values are stored
    /// locally and not sent. Formats pad to fixed widths: 100 with '000' gives '100', 130 gives
    /// '130', 40 with '00' gives '40', and 0 with '0.0' gives '0.0'.
    /// </summary>
    public void FillActiveFieldsWithDeviceValues()
        {
        if(Flag_ActiveFieldsSetFromDeviceValues == false && Flag_InitializedDeviceSettingValues == true && Flag_PatientID_Selected == true)
            {
            
             
            
            MeasuredData_Container.SetActive(true);

            Stimulation_Container.SetActive(true);
            
            VariableInputs_Container.SetActive(true);
        
            
            if(Flag_IsManufacturingApp == false )
                {
                Camera_Container.SetActive(true);    
                }

            CurrentDevice.fTargetCurrent = 0;
            SetInputFieldToVariable("fTargetCurrent", CurrentDevice.fTargetCurrent.ToString("0.0"));

            CurrentDevice.fMainPulseWidth = 100;
            SetInputFieldToVariable("fPulseWidth", CurrentDevice.fMainPulseWidth.ToString("000"));

            CurrentDevice.fMainPulseFrequency = 130;
            SetInputFieldToVariable("fFrequency", CurrentDevice.fMainPulseFrequency.ToString("000"));

            CurrentDevice.fDuration = 40;
            SetInputFieldToVariable("fDuration", CurrentDevice.fDuration.ToString("00"));

            Flag_ActiveFieldsSetFromDeviceValues = true;

            
            }
        }



    //-------------------------------------
    //ResetVariablesForDisconnectOrStopMode()
    public void ResetVariablesForDisconnectOrStopMode()
        {

        LogFileManager.LogOut("ResetVariablesForDisconnectOrStopMode()");

        // Called from Start, on disconnect, on a lost port and on the stop reply. This first part
        // always runs: treatment flags, the start-button highlight and progress are cleared, and
        // ProgressBarDurationDateTime gets the year-2000 marker that LateUpdate uses to restart
        // its elapsed-time count.
        Flag_FlashingSerialNumberFrame = false;

        Flag_TreatmentRunning = false;
        Flag_TreatmentPaused = false;
        Text_Stimulating_Stopped.text = "";
        ButtonStartLiteGreenBackground.SetActive(false);
        ButtonStartGreenTriangleLighter.SetActive(false);

        TimeSpanDuration = new TimeSpan(0, 0, 0);
        ProgressBarDurationDateTime = new System.DateTime(2000, 1, 1, 1, 1, 1);

        ProgressBar.BarValue = 0;
        ProgressBarPercentage = 0;

        //reset variables if DeviceConnected == false or  || Flag_DeviceReady == false
        if(this.Flag_DeviceConnected == false || this.Flag_DeviceReady == false)
            {
            // In this branch the initialization, patient and panel flags are cleared as well, so
            // the next ready device and patient ID go through initialization and default loading
            // again, and the UI falls back to the startup screen.
            int temp1_deviceconnected = 0;
            int temp2_deviceready = 0;
            

            this.Flag_InitializedDeviceSettingValues = false;

            this.Flag_PatientID_Selected = false;

            this.Flag_ActiveFieldsSetFromDeviceValues = false;

            if(this.BatteryLowFrame != null)
                {
                this.BatteryLowFrame.gameObject.SetActive(false);
                }



            if(this.Flag_DeviceConnected == true)
                {
                temp1_deviceconnected = 1;
                }
            if(this.Flag_DeviceReady == true)
                {
                temp2_deviceready = 1;
                }    


            LogFileManager.LogOut("ResetVariablesForDisconnectOrStopMode(), DeviceConnected:" + temp1_deviceconnected.ToString() + ", DeviceRead:" + temp2_deviceready.ToString());
            
            if(StartupScreen != null)
                {
                StartupScreen.gameObject.SetActive(true);
                // WhenDoneContainer is only hidden when StartupScreen is assigned.
                WhenDoneContainer.SetActive(false);
                }

            this.InitializeDeviceSettingValues();

            Text_Percent.text = "";
            Text_Status.color = Text_Status2.color = new Color(0.717f, 0.717f, 0.000f);
            go_Text_Button_Start.SetActive(false);
            go_Text_Button_Pause.SetActive(false);
            go_Text_Button_Stop.SetActive(false);

            if(Flag_IsManufacturingApp == false)
                {
                ConnectDevice.SetActive(true);

                PatientID_Container.SetActive(false);
                }

            
            VariableInputs_Container.SetActive(false);
            MeasuredData_Container.SetActive(false);
            Stimulation_Container.SetActive(false);

            Serial_Firmware_Container.SetActive(false);
            
            if(Flag_IsManufacturingApp == false)
                {
                Camera_Container.SetActive(false);    
                }

            // -5 makes the next state-machine step wait about 0.9 s, nine ticks to get above 3.
            ClockTimer_TenthsOfASecond = -5;
            }
        }

    //-------------------------------------
    //DeviceDisconnected()
    public void DeviceDisconnected()
        {
        LogFileManager.LogOut("DeviceDisconnected()");


        // Both flags are cleared before the reset so ResetVariablesForDisconnectOrStopMode takes
        // its full branch.
        this.Flag_DeviceConnected = false;
        this.Flag_DeviceReady = false;

        CurrentlyDisplayingScreen = 1;

        ResetVariablesForDisconnectOrStopMode();
        this.Flag_FlashingPatientIdFrame = true;

        ConnectDevice.SetActive(true);

        Text_Status.text = "";
        Text_Status2.text = "";
        Text_Status3.text = "";

        if(Flag_IsManufacturingApp == false)
            {
            if(this.PhysicianProgramContainer.gameObject != null)
                {
                this.PhysicianProgramContainer.SetActive(false);
                }
            }

        Text_PatientID.text = "";
        PatientID_Placeholder.gameObject.SetActive(true);

        CurrentDevicelistNumberToTry = 0;

        Sequence = (int)SequenceOfEvents.DISCONNECTED;
        CurrentlyWaitingForResponse = false;
        ResponseReceived = false;
        CurrentDeviceName = "";


        // Unity's object test: Close runs only if the component is assigned and not destroyed.
        if(serialPort) serialPort.Close();

        // The status lines were blanked above and are set again here, so they end as the
        // disconnect message and two empty lines.
        Text_Status.text = "Device disconnected";
        Text_Status2.text = "";
        Text_Status3.text = "";

        InputField_PatientID.text = "";
        Text_PatientID.text = "";

        if(Flag_IsManufacturingApp == false)
            {
            this.SelectionScreen_Container.gameObject.SetActive(false);
            this.PatientID_Container.gameObject.SetActive(false);
            this.DatePickerContainer.gameObject.SetActive(false);
            this.PhysicianProgramContainer.gameObject.SetActive(false);
            this.PatientHistoryContainer.gameObject.SetActive(false);
        
            // Resets the sync button to its default label and color; TreatmentsManager.instance
            // has to exist in the non-manufacturing scene.
            TreatmentsManager.instance.Text_PatientTreatmentSync.text="Patient\nTreatment\nSync";
            TreatmentsManager.instance.Image_PatientTreatmentSync.color = new Color(0.878f, 0.4353f, 0.2078f);
            }
        }

    //-------------------------------------
    //DeviceNotFound()
    public void DeviceNotFound()
        {
        // Moves on to the next device in the list: the index goes up by one and Sequence returns
        // to DEVICE_LIST_SEARCH, whose next step opens that entry. The port is closed before that
        // next OpenDevice.
        LogFileManager.LogOut("DeviceNotFound()");
        StatusCrawl_AddText("Cycling through devices");
        CurrentDevicelistNumberToTry++;
        Sequence = (int)SequenceOfEvents.DEVICE_LIST_SEARCH;

        CurrentlyWaitingForResponse = false;
        ResponseReceived = false;
        CurrentDeviceName = "";
        DeviceEarStim_Found = false;

        if(serialPort) serialPort.Close();
        }

    //-------------------------------------
    //NoDevicesFound()
    public void NoDevicesFound()
        {
        // Reached when the list is empty or every entry has been tried. DISCONNECTED sends the
        // next step back to index 0, and the timer at -2 spaces that retry about 0.6 s out.
        LogFileManager.LogOut("NoDevicesFound()");
        StatusCrawl_AddText("No Devices found");

        if(serialPort) serialPort.Close();

        Sequence = (int)SequenceOfEvents.DISCONNECTED;

        CurrentlyWaitingForResponse = false;
        ResponseReceived = false;
        CurrentDeviceName = "";
        DeviceEarStim_Found = false;

        ClockTimer_TenthsOfASecond = -2;
        }

    //-------------------------------------
    //Sequence_IncrementToNextFunction()
    public void Sequence_IncrementToNextFunction()
        {
        // Clears the reply flag, moves to the next SequenceOfEvents value and zeroes the timer, so
        // the next step runs about 0.4 s later at the earliest.
        ResponseReceived = false;
        Sequence++;
        ClockTimer_TenthsOfASecond = 0;

        Debug.Log("Sequence = " + Sequence.ToString());
        LogFileManager.LogOut("Sequence_IncrementToNextFunction() Sequence = " + Sequence.ToString());
        }


    //=====================
    //-------------------------------------
    //Sequence_ExecutableFunction - DEVICE_LIST_SEARCH
    //-------------------------------------
    int PreSequence = 0;
    /// <summary>
    /// Opens the device at CurrentDevicelistNumberToTry. With three devices, if the first two fail
    /// identification DeviceNotFound has raised the index to 2; if the third fails too the index
    /// becomes 3, which is not below 3, so NoDevicesFound runs and the cycle starts over from 0. If
    /// OpenDevice returns false, Sequence is unchanged and the same entry is tried on the next
    /// step.
    /// </summary>
    public void Sequence_DEVICE_LIST_SEARCH()
        {
        //open the port to check for devices connected
        CurrentDeviceName = "";
        DeviceEarStim_Found = false;

        // PreSequence differing from Sequence marks the first call after a step change; here it
        // limits the start log to once per arrival.
        if(Sequence != PreSequence)
            {
            LogFileManager.LogOut("starting: Sequence_DEVICE_LIST_SEARCH()");
            }

        PreSequence = Sequence;
        
        StatusCrawl_AddText("Device List Search");

        SerialPortUtilityPro.DeviceInfo[] deviceList = SerialPortUtilityPro.GetConnectedDeviceList(serialPort.OpenMethod);    

        deviceList_NumDevices = deviceList.Length;
        
        // An index at or past the end also covers a list that shrank between attempts, not only
        // one where every entry has been tried.
        if(deviceList_NumDevices == 0 || CurrentDevicelistNumberToTry >= deviceList_NumDevices)
            {
            Debug.Log("Reset Sequence");
            

            NoDevicesFound();
            return;
            }
            

        int i = 0;

        foreach(SerialPortUtilityPro.DeviceInfo deviceInfo in deviceList)
            {
            if(i == CurrentDevicelistNumberToTry)
                {
                Debug.Log("VendorID:" + deviceInfo.Vendor + " DeviceName:" + deviceInfo.SerialNumber + " PortName:" + deviceInfo.PortName);
                
                
                if(serialPort.OpenDevice(deviceInfo.Vendor, deviceInfo.Product, deviceInfo.SerialNumber))
                    {
                    LogFileManager.LogOut("Reading Port: " + deviceInfo.PortName);
                    StatusCrawl_AddText("Reading Port: " + deviceInfo.PortName);

                    Sequence_IncrementToNextFunction();
                    return;
                    }             
                }
            i++;
            }
        
        }

    //-------------------------------------
    //Sequence_DEVICE_REQUEST_NAME
    //-------------------------------------
    public void Sequence_DEVICE_REQUEST_NAME()
        {
        LogFileManager.LogOut("Sequence_DEVICE_REQUEST_NAME()");
        StatusCrawl_AddText("Requesting Device name");

        // The request goes out only on the first call in this step: the search step left
        // PreSequence at its own value, so it differs here. The increment then hands over to
        // Sequence_DEVICE_WAIT_FOR_NAME on the next step.
        if(this.PreSequence != this.Sequence)
            {
            CurrentlyWaitingForResponse = true;
            ResponseReceived = false;
            ClockTimer_TenthsOfASecond = -2;
            serialPort.WriteCRLF("{\"PayloadType\": " + ((int)DataType.Read_EarstimIdentify).ToString() + "}");
            Debug.Log("Sequence_DEVICE_REQUEST_NAME()");
            }
        PreSequence = Sequence;
        Sequence_IncrementToNextFunction();
        }

    //-------------------------------------
    //Sequence_DEVICE_WAIT_FOR_NAME
    //-------------------------------------
    public void Sequence_DEVICE_WAIT_FOR_NAME()
        {
        // Succeeds only if a reply came since the request and ReadCompleteString found the
        // expected device name in it. Any other case, including no reply in time, counts as the
        // wrong device and DeviceNotFound moves on. ReadCompleteString also calls this directly on
        // a matching reply, so the advance can come before the timed step.
        LogFileManager.LogOut("Sequence_DEVICE_WAIT_FOR_NAME()");
        PreSequence = Sequence;

        StatusCrawl_AddText("Wait response: name");

        CurrentlyWaitingForResponse = true;
        if(ResponseReceived == true)
            {
            Debug.Log("Sequence_DEVICE_WAIT_FOR_NAME() Response Received");
            if(CurrentDeviceName == "EarStim")
                {
                Debug.Log("CurrentDeviceName = " + CurrentDeviceName);
                Sequence_IncrementToNextFunction();
                return;
                }
            }
        DeviceNotFound();
        }


    //-------------------------------------
    //Sequence_DEVICE_EARSTIM_FOUND
    //-------------------------------------
    public void Sequence_DEVICE_EARSTIM_FOUND()
        {
        if(TabArea != null)
            {
            TabArea.gameObject.SetActive(true);
            }

        LogFileManager.LogOut("Sequence_DEVICE_EARSTIM_FOUND()");

        PreSequence = Sequence;   

        Debug.Log("Sequence_DEVICE_EARSTIM_FOUND()");
        StatusCrawl_AddText("EarStim Device Found");

        // A handle of -1 or a disconnected port resets state and sets DISCONNECTED, which restarts
        // the search from the first device; otherwise Sequence moves on to DEVICE_CONNECTED.
        if(serialPort.SerialPortHandle == -1)
            {
            LogFileManager.LogOut("Sequence_DEVICE_EARSTIM_FOUND(), serialPort = null");
            ResetVariablesForDisconnectOrStopMode();
            Sequence = (int)SequenceOfEvents.DISCONNECTED;
            return;
            }

        if(serialPort == null)
            {
            LogFileManager.LogOut("Sequence_DEVICE_EARSTIM_FOUND(), serialPort = null");
            ResetVariablesForDisconnectOrStopMode();
            Sequence = (int)SequenceOfEvents.DISCONNECTED;
            return;
            }

        if(serialPort.Flag_DeviceDisconnected == true)
            {
            LogFileManager.LogOut("Sequence_DEVICE_EARSTIM_FOUND(), serialPort.Flag_DeviceDisconnected == true");
            ResetVariablesForDisconnectOrStopMode();
            Sequence = (int)SequenceOfEvents.DISCONNECTED;
            return;
            }

        Sequence_IncrementToNextFunction();
        }

    //-------------------------------------
    //Sequence_DEVICE_CONNECTED
    //-------------------------------------
    public void Sequence_DEVICE_CONNECTED()
        {
        // Same port checks as the previous step. On success the link counts as connected, the
        // connect prompt is hidden and Sequence is set straight to DEVICE_REQUEST_INITIALIZE
        // without Sequence_IncrementToNextFunction; LateUpdate already zeroed the timer before
        // calling this step.
        if(serialPort.SerialPortHandle == -1)
            {
            LogFileManager.LogOut("Sequence_DEVICE_CONNECTED(), serialPort = null");
            ResetVariablesForDisconnectOrStopMode();
            Sequence = (int)SequenceOfEvents.DISCONNECTED;
            return;
            }

        if(serialPort == null)
            {
            LogFileManager.LogOut("Sequence_DEVICE_CONNECTED(), serialPort = null");
            ResetVariablesForDisconnectOrStopMode();
            Sequence = (int)SequenceOfEvents.DISCONNECTED;
            Sequence_DEVICE_LIST_SEARCH();  
            return;
            }

        if(serialPort.Flag_DeviceDisconnected == true)
            {
            LogFileManager.LogOut("Sequence_DEVICE_CONNECTED(), serialPort.Flag_DeviceDisconnected == true");
            ResetVariablesForDisconnectOrStopMode();
            Sequence = (int)SequenceOfEvents.DISCONNECTED;
            return;
            }
            
        LogFileManager.LogOut("Sequence_DEVICE_CONNECTED()");
        PreSequence = Sequence;
        
        Text_Status.text = "EarStim Device Connected";
        Flag_DeviceConnected = true;
        if(Flag_IsManufacturingApp == false )
            {
            ConnectDevice.SetActive(false);
            }
        Text_Status.color = new Color(0.0f, 0.6f, 0.0f);

        Sequence = (int)SequenceOfEvents.DEVICE_REQUEST_INITIALIZE;
        }

    //-------------------------------------
    //Sequence_DEVICE_GET_FIRMWARE
    //-------------------------------------
    public void Sequence_DEVICE_GET_FIRMWARE()
        {
        // Sends the firmware-version request as PayloadType 16 and moves to the next
        // SequenceOfEvents value.
        CurrentlyWaitingForResponse = true;
        ResponseReceived = false;
        ClockTimer_TenthsOfASecond = -2;

        LogFileManager.LogOut("Sequence_DEVICE_GET_FIRMWARE()");
        serialPort.WriteCRLF("{\"PayloadType\": " + ((int)DataType.Read_iFirmwareVersion).ToString() + "}");
        Sequence_IncrementToNextFunction();
        }
    bool Flag_ReceivedFirmware;

    public void Sequence_DEVICE_WAIT_FOR_FIRMWARE()
        {
        if(ResponseString.Contains("") == true)
            {
            Flag_ReceivedFirmware = true;
            }

        Sequence_IncrementToNextFunction();
        }


    //-------------------------------------
    //GET_DATE()
    public void GET_DATE()
        {
        // Sends the device-date request as PayloadType 3 without changing Sequence or the timer,
        // unlike Sequence_DEVICE_GET_DATE below, which also adds a status line and advances the
        // step.
        LogFileManager.LogOut("GET_DATE()");

        CurrentlyWaitingForResponse = true;
        ResponseReceived = false;
        serialPort.WriteCRLF("{\"PayloadType\": " + ((int)DataType.Read_DeviceDateTime).ToString() + "}");
        }

    //-------------------------------------
    //Sequence_DEVICE_GET_DATE()
    public void Sequence_DEVICE_GET_DATE()
        {
        LogFileManager.LogOut("Sequence_DEVICE_GET_DATE()");


        StatusCrawl_AddText("Requesting Date");
        CurrentlyWaitingForResponse = true;
        ResponseReceived = false;
        ClockTimer_TenthsOfASecond = -2;
        serialPort.WriteCRLF("{\"PayloadType\": " + ((int)DataType.Read_DeviceDateTime).ToString() + "}");
        Debug.Log("Sequence_DEVICE_GetDate()");

        Sequence_IncrementToNextFunction();
        }

	//-------------------------------------
    //Sequence_DEVICE_REQUEST_INITIALIZE()
    public void Sequence_DEVICE_REQUEST_INITIALIZE()
        {
        // Fills every field of CurrentDevice with fixed starting values and sends the whole object
        // with WriteJSON under PayloadType 0. Several of these, such as iPatientID 456,
        // iDeviceSerialNum 789 and iFirmwareVersion 123, are zeroed again by
        // InitializeDeviceSettingValues when Sequence_DEVICE_READY runs.
        LogFileManager.LogOut("Sequence_DEVICE_REQUEST_INITIALIZE()");


        StatusCrawl_AddText("Initializing Device");
        CurrentlyWaitingForResponse = true;
        ResponseReceived = false;
        ClockTimer_TenthsOfASecond = -2;

        CurrentDevice.PayloadType = (int)DataType.Initialize_DeviceSettingValues;

        CurrentDevice.fVoltage = 0;
        CurrentDevice.fMainPulseFrequency = 65;
        CurrentDevice.fMainPulseWidth = 100;
        CurrentDevice.iMainPulseCount = 1;
        CurrentDevice.fDuration = 40;
        CurrentDevice.fBurstPulseFrequency = 527;
        CurrentDevice.fBurstPulseWidth = 100;
        CurrentDevice.iBurstPulseCount = 3;
        CurrentDevice.fMainToBurstDelay = 1900;
        CurrentDevice.PayloadType = (int)DataType.Initialize_DeviceSettingValues;
        CurrentDevice.iFirmwareVersion = 123;
        CurrentDevice.iPatientID = 456;
        CurrentDevice.iDeviceSerialNum = 789;
        CurrentDevice.iTimestampDelay = 10.2f;
        CurrentDevice.fTargetCurrent = 1;
        CurrentDevice.iNumTreatmentRecords = 100;
        CurrentDevice.fVoltageSensed = 2.9f;
        CurrentDevice.fCurrentSensed = 3.9f;
        CurrentDevice.fReadBatteryStatus = 99.99f;

        serialPort.WriteJSON(CurrentDevice);

        //update input fields from CurrentDevice values
        InputField_Current.text = CurrentDevice.fTargetCurrent.ToString();
        InputField_PulseWidth.text = CurrentDevice.fMainPulseWidth.ToString();
        InputField_Frequency.text = CurrentDevice.fMainPulseFrequency.ToString();
        InputField_Duration.text = CurrentDevice.fDuration.ToString();

        Debug.Log("Sequence_DEVICE_REQUEST_INITIALIZE()");

        Sequence_IncrementToNextFunction();
        }

    //---
    //-------------------------------------
    //Sequence_DEVICE_WAIT_FOR_INITIALIZE()
    public void Sequence_DEVICE_WAIT_FOR_INITIALIZE()
        {
        // Advances to DEVICE_READY whether or not a reply has come. A reply that arrives first
        // makes ReadCompleteString fill the firmware, serial, battery, voltage and current labels
        // and call this step itself.
        StatusCrawl_AddText("Wait response: initialize");
        Debug.Log("Sequence_DEVICE_WAIT_FOR_INITIALIZE()");
        PreSequence = Sequence;

        Sequence_IncrementToNextFunction();
        }

    //-------------------------------------
    //Sequence_DEVICE_DATE_SYNCHRONIZE
    //-------------------------------------
    public void Sequence_DEVICE_DATE_SYNCHRONIZE()
        {
        // Builds the timestamp from DateTime.Now, the local clock, with Z appended; each part is
        // padded to two digits, so month 3 gives '03' and second 5 gives '05', while the year
        // keeps its four digits. It is sent with Write rather than WriteCRLF.
        LogFileManager.LogOut("Sequence_DEVICE_DATE_SYNCHRONIZE()");
        System.DateTime rightnow = System.DateTime.Now;

        //"{\"PayloadType\":4,\"DateTime\":\"2017-01-23T20:58:00Z\"}";
        
        string thedate = rightnow.Year.ToString("00") + "-" + rightnow.Month.ToString("00") + "-" + rightnow.Day.ToString("00") + "T" + 
        rightnow.Hour.ToString("00") + ":" + rightnow.Minute.ToString("00") + ":" + rightnow.Second.ToString("00") + "Z";

		string payloadcommand = "{\"PayloadType\":" + ((int)DataType.Write_DeviceDateTime).ToString() + ",\"DateTime\":\"" + thedate + "\"}";

        LogFileManager.LogOut("Synchronize DateTime");
        StatusCrawl_AddText("Synchronize DateTime");

        CurrentlyWaitingForResponse = true;
        ResponseReceived = false;
        ClockTimer_TenthsOfASecond = -2;

        serialPort.Write(payloadcommand);

        Debug.Log("Sequence_DEVICE_DATE_SYNCHRONIZE()");
        Sequence_IncrementToNextFunction();
        }

    //-------------------------------------
    //Sequence_DEVICE_WAIT_FOR_DATE_SYNCHRONIZE
    //-------------------------------------
    public void Sequence_DEVICE_WAIT_FOR_DATE_SYNCHRONIZE()
        {
        // Advances without checking for a reply.
        LogFileManager.LogOut("Wait for response: Sync DateTime");
        StatusCrawl_AddText("Wait resp: Sync DateTime");
        Debug.Log("Sequence_WAIT_FOR_DATE_SYNCHRONIZE()");
        PreSequence = Sequence;

        Sequence_IncrementToNextFunction();
        }

    //-------------------------------------
    //Sequence_DEVICE_READY
    //-------------------------------------
    public void Sequence_DEVICE_READY()
        {
        // Marks the device ready, then runs InitializeDeviceSettingValues before
        // FillActiveFieldsWithDeviceValues, since the second needs the flag the first sets.
        // Sequence then moves to DEVICE_READ_MEASURED_DATA, the idle step where the machine rests
        // until a treatment command changes Sequence.
        LogFileManager.LogOut("Sequence_DEVICE_READY()");
        PreSequence = Sequence;

        this.Flag_DeviceReady = true;

        ConnectDevice.SetActive(false);

        InitializeDeviceSettingValues();

        FillActiveFieldsWithDeviceValues();

        this.Serial_Firmware_Container.SetActive(true);

        // Since initialization zeroes the serial number, the manufacturing app starts the serial
        // frame flashing in LateUpdate until a number is entered.
        if(CurrentDevice.iDeviceSerialNum == 0 && Flag_IsManufacturingApp == true )
            {
            Flag_FlashingSerialNumberFrame = true;
            }

        if(CurrentlyDisplayingScreen == 3)
            {
            PatientID_Container.SetActive(true);
            }

        if(Flag_IsManufacturingApp == true)
            {
            VariableInputs_Container.SetActive(true);
            MeasuredData_Container.SetActive(true);
            Stimulation_Container.SetActive(true);
            PatientID_Container.SetActive(true);
            }
        Text_Status2.color = new Color(0.0f, 0.6f, 0.0f);     
        Text_Status2.text = "EarStim Device Ready";
        
        Debug.Log("Sequence_DEVICE_READY()");
        Sequence_IncrementToNextFunction();
        }

    //-------------------------------------
    //Sequence_DEVICE_READ_MEASURED_DATA
    //-------------------------------------
    public void Sequence_DEVICE_READ_MEASURED_DATA()
        {
        // Idle step: it logs only on arrival and leaves Sequence unchanged, so each later tick
        // repeats this call.
        if(PreSequence != Sequence) 
            {
            StatusCrawl_AddText("Reading Measured Data");
            LogFileManager.LogOut("Reading Measured Data");
            }

        PreSequence = Sequence;
        }

    //-------------------------------------
    //Sequence_DEVICE_START_TREATMENT
    //-------------------------------------
    public void Sequence_DEVICE_START_TREATMENT()
        {
        //already running
        if( Flag_TreatmentRunning == true || Text_Stimulating_Stopped.text == "Stimulating")
            {
            return;
            }


        LogFileManager.LogOut("Sequence_DEVICE_START_TREATMENT()");

        // Without a ready device nothing is sent and Sequence stays as it was.
        if(Flag_DeviceReady == true)
            {
            // The patient folder is made on the first start only;
            // ResetVariablesForDisconnectOrStopMode and DeviceDisconnected leave
            // Flag_PatientFolderFileCreated set.
            if(this.Flag_PatientFolderFileCreated == false)
                {
                TreatmentsManager.instance.UpdatePatientNameFolder(CurrentDevice.iPatientID);
                Flag_PatientFolderFileCreated = true;
                }

            
            Flag_TreatmentRunning = true;
            Flag_TreatmentPaused = false;
            Text_Stimulating_Stopped.text = "Stimulating";
            ButtonStartLiteGreenBackground.SetActive(true);
            ButtonStartGreenTriangleLighter.SetActive(true);

            StatusCrawl_AddText("Starting Treatment");
            
            // Setting DEVICE_START_TREATMENT and then incrementing always lands on
            // DEVICE_TREATMENT_RUNNING, whatever Sequence held before, such as the idle step.
            Sequence = (int)SequenceOfEvents.DEVICE_START_TREATMENT;

            Debug.Log("Sequence_DEVICE_START_TREATMENT()");

		    string payloadcommand = "{\"PayloadType\":" + ((int)DataType.Write_StartTreatment).ToString() + ",\"Action\":\"START\"}";
            ClockTimer_TenthsOfASecond = -2;
            ResponseReceived = false;

            serialPort.Write(payloadcommand);
            // Start time for the elapsed-time count in LateUpdate, picked up through the year-2000
            // marker.
            ProgressBarStartDateTime = System.DateTime.Now;

            Sequence_IncrementToNextFunction();


            LogFileManager.LogOut("Sequence_DEVICE_TREATMENT_RUNNING()");
            WhenDoneContainer.gameObject.SetActive(false);
            }

        }
    //====
    //-------------------------------------
    //Sequence_DEVICE_TREATMENT_RUNNING()
    double TotalMillisecondsDuration = 0;

    /// <summary>
    /// Called by the LateUpdate switch and by ReadCompleteString on each reply in this step. The
    /// manufacturing app stops once the last bar value reached 100 percent, after fDuration minutes
    /// of unpaused time. The other variant shows elapsed seconds and stops once
    /// TotalMillisecondsDuration passes 60000, that is 60 seconds whatever fDuration is, and then
    /// shows WhenDoneContainer.
    /// </summary>
    public void Sequence_DEVICE_TREATMENT_RUNNING()
        {
        if(Flag_IsManufacturingApp == true)
            {
            StatusCrawl_AddText("Treatment " +  ProgressBarPercentage.ToString("##0.#") + "%");

            if(PreProgressBarPercentage >= 100)
                {    
                Sequence = (int)SequenceOfEvents.DEVICE_STOP_TREATMENT;
                Sequence_DEVICE_STOP_TREATMENT();
                return;
                }
            }
        else
            {
            TimeSpan ts = TimeSpan.FromMilliseconds(TotalMillisecondsDuration);
            // The 'ss\.f' format keeps only seconds and tenths, so 12345 ms shows as '12.3' and
            // 61000 ms as '01.0'.
            string logoutString = ts.ToString(@"ss\.f");

            StatusCrawl_AddText("Treatment " + logoutString);
            
            if(PreSequence != Sequence)
                {
                LogFileManager.LogOut("Treatment " + logoutString);
                }
            }
                PreSequence = Sequence;
                Sequence = (int)SequenceOfEvents.DEVICE_TREATMENT_RUNNING;

                
        if( Flag_IsManufacturingApp == false && TotalMillisecondsDuration > 60000)
            {
            Sequence = (int)SequenceOfEvents.DEVICE_STOP_TREATMENT;
            
            WhenDoneContainer.SetActive(true);

            Sequence_DEVICE_STOP_TREATMENT();
            }
        }

    //-------------------------------------
    //Sequence_DEVICE_STOP_TREATMENT()

    public void Sequence_DEVICE_STOP_TREATMENT()
        {
        // Sends STOP and moves to DEVICE_WAIT_FOR_TREATMENT_STOPPED. Clearing
        // Flag_TreatmentRunning stops the elapsed-time count in LateUpdate at once; the rest of
        // the treatment state is reset when the stop reply reaches ReadCompleteString.
        LogFileManager.LogOut("Sequence_DEVICE_STOP_TREATMENT()");


        Text_Stimulating_Stopped.text = "Stopped";
        Flag_TreatmentRunning = false;

		string payloadcommand = "{\"PayloadType\":" + ((int)DataType.Write_StopTreatment).ToString() + ",\"Action\":\"STOP\"}";

        LogFileManager.LogOut("Sequence_DEVICE_STOP_TREATMENT()");

        StatusCrawl_AddText("Clicked STOP");
        Debug.Log("Sequence_DEVICE_STOP_TREATMENT()");
        ClockTimer_TenthsOfASecond = -2;

        Sequence = (int)SequenceOfEvents.DEVICE_WAIT_FOR_TREATMENT_STOPPED;
        this.ResponseReceived = false;

        serialPort.Write(payloadcommand);

        }


    //================
    //===
    //-------------------------------------
    //Sequence_DEVICE_WAIT_FOR_TREATMENT_STOPPED()
    public void Sequence_DEVICE_WAIT_FOR_TREATMENT_STOPPED()
        {
        // Holds this step on every call and checks for an unplugged port; the port flag is cleared
        // before DeviceDisconnected so the unplug is handled once.
        if(PreSequence != Sequence)
            {
            LogFileManager.LogOut("Sequence_DEVICE_WAIT_FOR_TREATMENT_STOPPED()");
            }

        PreSequence = Sequence;   

        StatusCrawl_AddText("Treatment Stopped");

        Sequence = (int)SequenceOfEvents.DEVICE_WAIT_FOR_TREATMENT_STOPPED;   


        if(serialPort.Flag_DeviceDisconnected == true)
            {
            LogFileManager.LogOut("serialPort.Flag_DeviceDisconnected=true");
            serialPort.Flag_DeviceDisconnected = false;
            DeviceDisconnected();
            }        
        }


	//-------------------------------------
    //Sequence_DEVICE_PAUSE_TREATMENT
    //-------------------------------------
    public void Sequence_DEVICE_PAUSE_TREATMENT()
        {
        // Acts only while the device is ready and a treatment runs. The PAUSE command goes out on
        // the first call only, since later calls find Flag_TreatmentPaused set, and either way the
        // increment lands on DEVICE_WAIT_FOR_TREATMENT_PAUSED. The paused flag stops the
        // elapsed-time count in LateUpdate; in this class only
        // ResetVariablesForDisconnectOrStopMode clears it.
        LogFileManager.LogOut("Sequence_DEVICE_PAUSE_TREATMENT()");

        if(Flag_DeviceReady == true && Flag_TreatmentRunning==true)
            {
            if(Flag_TreatmentPaused == false)
                {
                Flag_TreatmentPaused = true;
                ButtonStartGreen.SetActive(false);
                ButtonPauseYellow.SetActive(true);
                ButtonStopRed.SetActive(false);

                LogFileManager.LogOut("Sequence_DEVICE_PAUSE_TREATMENT()");
                StatusCrawl_AddText("Request: Pause");

                string payloadcommand = "{\"PayloadType\":" + ((int)DataType.Write_PauseTreatment).ToString() + ",\"Action\":\"PAUSE\"}";
                serialPort.Write(payloadcommand);

                Sequence = (int)SequenceOfEvents.DEVICE_PAUSE_TREATMENT;
                ResponseReceived = false;
                }
            Debug.Log("Sequence_DEVICE_PAUSE_TREATMENT() Pause clicked");

            Sequence = (int)SequenceOfEvents.DEVICE_PAUSE_TREATMENT;
            ResponseReceived = false;
            Sequence_IncrementToNextFunction();
            }
        }

    //---
    //-------------------------------------
    //Sequence_DEVICE_WAIT_FOR_TREATMENT_PAUSED
    //-------------------------------------
    public void Sequence_DEVICE_WAIT_FOR_TREATMENT_PAUSED()
        {
        // Holds this step on every call; a reply in this step comes back here through
        // ReadCompleteString.
        StatusCrawl_AddText("Treatment Paused");
        
        if(PreSequence != Sequence)
            {
            LogFileManager.LogOut("Sequence_DEVICE_WAIT_FOR_TREATMENT_PAUSED()");
            }

        PreSequence = Sequence;
        Sequence = (int)SequenceOfEvents.DEVICE_WAIT_FOR_TREATMENT_PAUSED;

        }


    //-------------------------------------
    //Sequence_DEVICE_READ_TREATMENT_DATETIMES()
    //-------------------------------------
    public void Sequence_DEVICE_READ_TREATMENT_DATETIMES()
        {
        // Sends the request and sets the wait step directly; the timer at -2 gives about 0.6 s
        // before the timed call, unless a reply reaches ReadCompleteString first.
        LogFileManager.LogOut("Sequence_DEVICE_READ_TREATMENT_DATETIMES()");
        
        StatusCrawl_AddText("Read DateTimes");
        Debug.Log("Sequence_DEVICE_READ_TREATMENT_DATETIMES()");

        string payloadcommand = "{\"PayloadType\":" + ((int)DataType.Read_TreatmentDateTimes).ToString() + "}";
        ClockTimer_TenthsOfASecond = -2;
        ResponseReceived = false;

        Sequence = (int)SequenceOfEvents.DEVICE_WAIT_FOR_TREATMENT_DATETIMES;

        serialPort.Write(payloadcommand);

        }

    //-------------------------------------
    //Sequence_DEVICE_WAIT_FOR_TREATMENT_DATETIMES()
    //-------------------------------------
    public void Sequence_DEVICE_WAIT_FOR_TREATMENT_DATETIMES()
        {
        // Moves on to reading treatment data blocks whether or not a reply came.
        Debug.Log("Sequence_DEVICE_WAIT_FOR_TREATMENT_DATETIMES()");

        if(PreSequence != Sequence)
            {
            LogFileManager.LogOut("Sequence_DEVICE_WAIT_FOR_TREAMENT_DATETIMES()");
            }

        PreSequence = Sequence;

        StatusCrawl_AddText("DateTimes acknowledged");

        Sequence = (int)SequenceOfEvents.DEVICE_READ_NEXT_BLOCK_TREATMENT_DATA;
        }

    //-------------------------------------
    //Sequence_DEVICE_READ_NEXT_BLOCK_TREATMENT_DATA()
    //-------------------------------------
    public void Sequence_DEVICE_READ_NEXT_BLOCK_TREATMENT_DATA()
        {
        LogFileManager.LogOut("Sequence_DEVICE_READ_TREATMENT_DATETIMES()");
        
        StatusCrawl_AddText("Read Next Block");
        Debug.Log("Sequence_DEVICE_READ_NEXT_BLOCK_TREATMENT_DATA()");

        // Requests one block as PayloadType 26; the wait step decides whether to ask again.
        string payloadcommand = "{\"PayloadType\":" + ((int)DataType.Read_NextBlockTreatmentData).ToString() + "}";
        ClockTimer_TenthsOfASecond = -2;
        ResponseReceived = false;

        Sequence = (int)SequenceOfEvents.DEVICE_WAIT_FOR_NEXT_BLOCK_TREATMENT_DATA;

        serialPort.Write(payloadcommand);

        }

    //-------------------------------------
    //Sequence_DEVICE_WAIT_FOR_NEXT_BLOCK_TREATMENT_DATA()
    //-------------------------------------
    public void Sequence_DEVICE_WAIT_FOR_NEXT_BLOCK_TREATMENT_DATA()
        {
        // Loops back for another block until the last reply contains DONE, then returns to the
        // idle DEVICE_READ_MEASURED_DATA step. On a timed call it checks whatever ResponseString
        // last held, because only ReadCompleteString updates it.
        Debug.Log("Sequence_DEVICE_WAIT_FOR_NEXT_BLOCK_TREATMENT_DATA()");

        if(PreSequence != Sequence)
            {
            LogFileManager.LogOut("Sequence_WAIT_FOR_NEXT_BLOCK_TREATMENT_DATA()");
            }

        PreSequence = Sequence;
        StatusCrawl_AddText("Next Block Received");

        if(ResponseString.Contains("DONE"))
            {
            Sequence = (int)SequenceOfEvents.DEVICE_READ_MEASURED_DATA;
            }
        else
            {
            Sequence = (int)SequenceOfEvents.DEVICE_READ_NEXT_BLOCK_TREATMENT_DATA;
            }
        
        }



    /// <summary>
    /// Read by LateUpdate each frame: the elapsed-time count, progress bar and blinking start
    /// triangle run only while running and not paused.
    /// </summary>
    public bool Flag_TreatmentRunning = false;
    public bool Flag_TreatmentPaused = false;

    /// <summary>
    /// Frames since the last state-machine step; LateUpdate needs more than 4 before running
    /// another.
    /// </summary>
    public int UpdateCounter = 0;
    public int Counter_GreenTriangleLighter = 0;
    public bool Flag_PatientFolderFileCreated = false;


	//-------------------------------------
    //LateUpdate()
    //-------------------------------------
    void LateUpdate()
        {
        // Runs every frame in this order: deferred input-field focus work, the two flashing
        // frames, unplug handling, treatment timing and progress, at most one state-machine step,
        // and a one-time panel reveal after patient selection. The unplug branch returns early and
        // skips the rest of the frame.
        UpdateCounter ++ ;

        // Input handlers set these flags along with theLastInputField; the coroutines act on that
        // field one frame later.
        if(FlagTriggerDeselectInputField == true)
            {
            FlagTriggerDeselectInputField = false;
            StartCoroutine(this.MoveTextEnd_NextFrame());            
            }
        if(FlagTriggerSelectInputField == true)
            {
            FlagTriggerSelectInputField = false;
    
            StartCoroutine(this.SelectInputFieldText());
            }
        

        // Manufacturing variant only; toggles SerialNumberFlashingFrame every 51 frames, about
        // 0.85 s at 60 frames per second.
        if(Flag_IsManufacturingApp == true && Flag_FlashingSerialNumberFrame == true)
            {
            FrameCounter_FlashingSerialFrame ++ ;

            if(FrameCounter_FlashingSerialFrame > 50)
                {
                FrameCounter_FlashingSerialFrame = 0;
                
                if(SerialNumberFlashingFrame.activeInHierarchy == true)
                    {
                    SerialNumberFlashingFrame.SetActive(false);    
                    }
                else
                    {
                    SerialNumberFlashingFrame.SetActive(true);     
                    }
                }
            }

        // The other variant blinks the patient ID frame the same way while
        // Flag_FlashingPatientIdFrame is set.
        if(Flag_FlashingPatientIdFrame == true && Flag_IsManufacturingApp == false)
            {
            FrameCounter_FlashingPatientIdFrame ++ ;

            if(FrameCounter_FlashingPatientIdFrame > 50)
                {
                FrameCounter_FlashingPatientIdFrame = 0;
                
                if(PatientIdFrameFlashing.activeInHierarchy == true)
                    {
                    PatientIdFrameFlashing.SetActive(false);    
                    }
                else
                    {
                    PatientIdFrameFlashing.SetActive(true);     
                    }
                }
            }


        // The port reports an unplug through Flag_DeviceDisconnected, cleared first so this runs
        // once. DeviceDisconnected sets DISCONNECTED and index 0, but Sequence is then set
        // straight to DEVICE_LIST_SEARCH with the timer at -10, so the search resumes after about
        // 1.4 s, fourteen ticks; PreSequence at DISCONNECTED makes the search log its start.
        if(serialPort.Flag_DeviceDisconnected == true)
            {
            LogFileManager.LogOut("LateUpdate() serialPort.Flag_DeviceDisconnected == true");
            serialPort.Flag_DeviceDisconnected = false;
            DeviceDisconnected();
            ClockTimer_TenthsOfASecond = -10;
            PreSequence = (int)SequenceOfEvents.DISCONNECTED;
            Sequence = (int)SequenceOfEvents.DEVICE_LIST_SEARCH;


            return;
            }

        //if a treatment is running
        if(Flag_TreatmentRunning == true && Flag_TreatmentPaused == false)
            {
            // Blinks the lighter start triangle every 61 frames while stimulating.
            Counter_GreenTriangleLighter ++ ;

            if(Counter_GreenTriangleLighter > 60)
                {
                Counter_GreenTriangleLighter = 0;
                
                if(ButtonStartGreenTriangleLighter != null)
                    {
                    if(ButtonStartGreenTriangleLighter.gameObject.activeSelf == true)
                        {
                        ButtonStartGreenTriangleLighter.gameObject.SetActive(false);
                        } 
                    else
                        {
                        ButtonStartGreenTriangleLighter.gameObject.SetActive(true);
                        }
                    }
                }

            // First running frame after a reset: the year-2000 marker is replaced by the start
            // time and the millisecond count starts again from 0.
            if(ProgressBarDurationDateTime.Year == 2000)
                {
                ProgressBarDurationDateTime = ProgressBarStartDateTime;
                TimeSpanDuration = ProgressBarStartDateTime.TimeOfDay;

                TotalMillisecondsDuration = 0;
                }

            // Elapsed time is summed from Time.deltaTime frame by frame rather than read from the
            // clock, so it freezes while paused and follows Unity's scaled time.
            System.TimeSpan durationElapsedSoFar = System.TimeSpan.FromSeconds(Time.deltaTime);

            TimeSpanDuration += durationElapsedSoFar ;
            TotalMillisecondsDuration += durationElapsedSoFar.TotalMilliseconds;
            
            System.TimeSpan ProgressBarStartDateTime_TimeSpan = System.TimeSpan.Parse(ProgressBarStartDateTime.TimeOfDay.ToString());
            double TimeSpanDuration_Milliseconds = new System.TimeSpan(24, 0, 0).TotalMilliseconds;
            double postbreakTotalMilliseconds = TotalMillisecondsDuration - ProgressBarStartDateTime_TimeSpan.TotalMilliseconds;
            if(postbreakTotalMilliseconds < 0)
                {
                postbreakTotalMilliseconds = postbreakTotalMilliseconds + TimeSpanDuration_Milliseconds;    
                }
            
            
            // Shows hours to tenths: 75300 ms gives '00:01:15.3'.
            System.TimeSpan ts = TimeSpan.FromMilliseconds(TotalMillisecondsDuration);
            Text_TimeElapsed.text = ts.ToString(@"hh\:mm\:ss\.f");
            
            // Percent of fDuration minutes: with fDuration 40 the total is 2400 s, so 600 s
            // elapsed gives 600 / 24 = 25 percent. These are float divisions, so an fDuration of 0
            // gives Infinity or NaN instead of throwing.
            float totalDurationInSeconds = CurrentDevice.fDuration*60;
            float currentDurationInSeconds = (float)(TotalMillisecondsDuration/1000);
           
            ProgressBarPercentage = currentDurationInSeconds/(totalDurationInSeconds/100);
            Text_Percent.text = ProgressBarPercentage.ToString("##0.#") + "%";
    
            // Counts down inside the current minute: at 12.3 s ts.Seconds is 12, so the label
            // reads 'Stimulating 48'.
            int seconds_remaining = 60-ts.Seconds;
            Text_Stimulating_Stopped.text = "Stimulating " + seconds_remaining.ToString();
           
            if(ProgressBarPercentage != PreProgressBarPercentage)
                {
                //update
                ProgressBar.BarValue = ProgressBarPercentage;
                PreProgressBarPercentage = ProgressBarPercentage;
                }
            }



        // Gate for one state-machine step: the 0.1 s tick must exceed TenthsOfASecondDelay (3), so
        // at least 0.4 s after a reset to 0, and more than four frames must have passed. Both
        // counters restart here before the step runs, so a step that sets the timer negative
        // pushes the next step further out.
        if(ClockTimer_TenthsOfASecond > TenthsOfASecondDelay && UpdateCounter > 4)
            {
            ClockTimer_TenthsOfASecond = 0;
            UpdateCounter = 0;

            switch(Sequence)  
                {
                // DISCONNECTED moves straight to DEVICE_LIST_SEARCH, starting again from
                // the first device in the list.
                case (int)SequenceOfEvents.DISCONNECTED:
                    CurrentDevicelistNumberToTry = 0;

                    PreSequence = (int)SequenceOfEvents.DISCONNECTED;
                    Sequence = (int)SequenceOfEvents.DEVICE_LIST_SEARCH;

                    break;  
                case (int)SequenceOfEvents.DEVICE_LIST_SEARCH:
                    Sequence_DEVICE_LIST_SEARCH();
                    break;  
                case (int)SequenceOfEvents.DEVICE_REQUEST_NAME:
                    Sequence_DEVICE_REQUEST_NAME();
                    break;  
                case (int)SequenceOfEvents.DEVICE_WAIT_FOR_NAME:
                    Sequence_DEVICE_WAIT_FOR_NAME();
                    break;  
                case (int)SequenceOfEvents.DEVICE_EARSTIM_FOUND:
					LogFileManager.LogOut("LateUpdate()  case DEVICE_EARSTIM_FOUND");
                    // With a handle of -1 the found step is skipped and the search resumes;
                    // CurrentDevicelistNumberToTry is kept, so the same entry is opened again, and
                    // the return skips the rest of LateUpdate for this frame.
                    if(serialPort.SerialPortHandle == -1)
                        {
						LogFileManager.LogOut("LateUpdate() SerialPortHandle = -1");
                        PreSequence = (int)SequenceOfEvents.DISCONNECTED;
                        Sequence = (int)SequenceOfEvents.DEVICE_LIST_SEARCH;
                        return;
                        }
                    Sequence_DEVICE_EARSTIM_FOUND();
                    break;  
                case (int)SequenceOfEvents.DEVICE_CONNECTED:
                    Sequence_DEVICE_CONNECTED();
                    break;  
                case (int)SequenceOfEvents.DEVICE_REQUEST_INITIALIZE:
                    Sequence_DEVICE_REQUEST_INITIALIZE();
                    break;  
                case (int)SequenceOfEvents.DEVICE_WAIT_FOR_INITIALIZE:
                    Sequence_DEVICE_WAIT_FOR_INITIALIZE();
                    break;  
                case (int)SequenceOfEvents.DEVICE_READY:
                    Sequence_DEVICE_READY();
                    break;  
                case (int)SequenceOfEvents.DEVICE_READ_MEASURED_DATA:
                    Sequence_DEVICE_READ_MEASURED_DATA();
                    break;  
                case (int)SequenceOfEvents.DEVICE_START_TREATMENT:
                    Sequence_DEVICE_START_TREATMENT();
                    break;  
                case (int)SequenceOfEvents.DEVICE_TREATMENT_RUNNING:
                    Sequence_DEVICE_TREATMENT_RUNNING();
                    break;  

                case (int)SequenceOfEvents.DEVICE_STOP_TREATMENT:
                    Sequence_DEVICE_STOP_TREATMENT();
                    break;  
                case (int)SequenceOfEvents.DEVICE_WAIT_FOR_TREATMENT_STOPPED:
                    Sequence_DEVICE_WAIT_FOR_TREATMENT_STOPPED();
                    break;  
                case (int)SequenceOfEvents.DEVICE_PAUSE_TREATMENT:
                    Sequence_DEVICE_PAUSE_TREATMENT();
                    break;  
                case (int)SequenceOfEvents.DEVICE_WAIT_FOR_TREATMENT_PAUSED:
                    Sequence_DEVICE_WAIT_FOR_TREATMENT_PAUSED();
                    break;  

                case (int)SequenceOfEvents.DEVICE_READ_TREATMENT_DATETIMES:
                    Sequence_DEVICE_READ_TREATMENT_DATETIMES();
                    break;  
                case (int)SequenceOfEvents.DEVICE_WAIT_FOR_TREATMENT_DATETIMES:
                    Sequence_DEVICE_WAIT_FOR_TREATMENT_DATETIMES();
                    break;  
                case (int)SequenceOfEvents.DEVICE_READ_NEXT_BLOCK_TREATMENT_DATA:
                    Sequence_DEVICE_READ_NEXT_BLOCK_TREATMENT_DATA();
                    break;  
                case (int)SequenceOfEvents.DEVICE_WAIT_FOR_NEXT_BLOCK_TREATMENT_DATA:
                    Sequence_DEVICE_WAIT_FOR_NEXT_BLOCK_TREATMENT_DATA();
                    break;  
                // Steps without a case, such as DEVICE_WRITE_PATIENTID, do nothing here and
                // Sequence stays as it is.
                default:
                    break;  

                }
            //end of switch
            }


        // Reveals the working panels and zeroes the bar once after a patient ID is chosen. It
        // shares Flag_ActiveFieldsSetFromDeviceValues with FillActiveFieldsWithDeviceValues, so
        // whichever runs first is the only one that runs in that cycle.
        if(Flag_PatientID_Selected == true && Flag_ActiveFieldsSetFromDeviceValues == false)
            {
            Flag_ActiveFieldsSetFromDeviceValues = true;

            VariableInputs_Container.SetActive(true);
            MeasuredData_Container.SetActive(true);
            Stimulation_Container.SetActive(true);

            if(Flag_IsManufacturingApp == false)
                {
                Camera_Container.SetActive(true);
                }

            this.ProgressBar.BarValue = 0;
            ProgressBarPercentage = 0;
            }
        }
	

	//-------------------------------------
    //ReadCompleteString
    //-------------------------------------
    public void ReadCompleteString(object data)
        {
        // Matches each reply to the step Sequence holds when it arrives. The checks are separate
        // ifs in order, so a handler that changes Sequence can let a later check match the same
        // reply: a reply in DEVICE_TREATMENT_RUNNING that triggers the stop leaves Sequence at
        // DEVICE_WAIT_FOR_TREATMENT_STOPPED, and the check below then treats that same text as the
        // stop reply and resets.
        ReadResponse++ ;


        string str = data as string;
        LogFileManager.LogOut("ReadCompleteString() " + str);
        Debug.Log("ReadCompleteString() Response Received");
        // Set before dispatch so Sequence_DEVICE_WAIT_FOR_NAME, called below, sees that a reply
        // came.
        ResponseReceived = true;


        // Only a reply containing the expected name is acted on here; any other reply is left for
        // the timed wait step, which then calls DeviceNotFound.
        if(Sequence == (int)SequenceOfEvents.DEVICE_WAIT_FOR_NAME)
            {
			if(str.Contains("EarStim") )
                {
			    CurrentDeviceName = "EarStim";
                Sequence_DEVICE_WAIT_FOR_NAME();
                }
            }

        if(Sequence == (int)SequenceOfEvents.DEVICE_WAIT_FOR_INITIALIZE)
            {
            Debug.Log("DEVICE_WAIT_FOR_INITIALIZE Response: " + str);
            // ResponseString is set before the GetValueFromJSON calls because they read it.
            ResponseString = str;


            string stringdata;
            //iFirmwareVersion
            stringdata = GetValueFromJSON("iFirmwareVersion");
            Text_FirmwareVersion.text = stringdata;
            //iDeviceSerialNum
            stringdata = GetValueFromJSON("iDeviceSerialNum");
            Text_Serial.text = stringdata;
            //fReadBatteryStatus
            stringdata = GetValueFromJSON("fReadBatteryStatus");
            Text_BatteryStatus.text = stringdata +"%";

            stringdata = GetValueFromJSON("fVoltageSensed");
            Text_OutputVoltage.text = stringdata + " v";

            stringdata = GetValueFromJSON("fCurrentSensed");
            Text_Current.text = stringdata + " ma";


            Sequence_DEVICE_WAIT_FOR_INITIALIZE();
            }

        //DEVICE_TREATMENT_RUNNING
        if(Sequence == (int)SequenceOfEvents.DEVICE_TREATMENT_RUNNING)
            {
            Debug.Log("DEVICE_TREATMENT_RUNNING Response: " + str);
            ResponseString = str;

            Sequence_DEVICE_TREATMENT_RUNNING();
            }

        //DEVICE_WAIT_FOR_TREATMENT_STOPPED
        if(Sequence == (int)SequenceOfEvents.DEVICE_WAIT_FOR_TREATMENT_STOPPED)
            {
            LogFileManager.LogOut("received response: DEVICE_WAIT_FOR_TREATMENT_STOPPED)");
            Debug.Log("DEVICE_WAIT_FOR_TREATMENT_STOPPED Response: " + str);
            ResponseString = str;

            // With the device still ready, ResetVariablesForDisconnectOrStopMode skips its full
            // branch, so only treatment and progress state are cleared and Sequence stays at
            // DEVICE_WAIT_FOR_TREATMENT_STOPPED.
            Sequence_DEVICE_WAIT_FOR_TREATMENT_STOPPED();

            ResetVariablesForDisconnectOrStopMode();
            }

        //DEVICE_TREATMENT_PAUSED
        if(Sequence == (int)SequenceOfEvents.DEVICE_WAIT_FOR_TREATMENT_PAUSED)
            {
            Debug.Log("DEVICE_WAIT_FOR_TREATMENT_PAUSED Response: " + str);
            ResponseString = str;

            Sequence_DEVICE_WAIT_FOR_TREATMENT_PAUSED();
            }

        //DEVICE_WAIT_FOR_NEXT_BLOCK_TREATMENT_DATA
        if(Sequence == (int)SequenceOfEvents.DEVICE_WAIT_FOR_NEXT_BLOCK_TREATMENT_DATA)
            {
            Debug.Log("DEVICE_WAIT_FOR_NEXT_BLOCK_TREATMENT_DATA Response: " + str);
            ResponseString = str;

            Sequence_DEVICE_WAIT_FOR_NEXT_BLOCK_TREATMENT_DATA();
            }

        //DEVICE_WAIT_FOR_TREATMENT_DATETIMES
        if(Sequence == (int)SequenceOfEvents.DEVICE_WAIT_FOR_TREATMENT_DATETIMES)
            {
            Debug.Log("DEVICE_WAIT_FOR_TREATMENT_DATETIMES Response: " + str);
            ResponseString = str;

            Sequence_DEVICE_WAIT_FOR_TREATMENT_DATETIMES();
            }




        // Every reply ends up here, including ones no handler matched, so timed wait steps see the
        // latest text.
        ResponseString = str;
        LogFileManager.LogOut("received response: \n" + ResponseString);


        Debug.Log("ReadCompleteString() CurrentlyWaitingForResponse=" + CurrentlyWaitingForResponse + ", ResponseReceived=" + ResponseReceived + ", Sequence=" + Sequence + ", CurrentDeviceName=" + CurrentDeviceName);
        Debug.Log("Sequence = " + Sequence + ", Response: " + str);
        }



    //-------------------------------------
    public static string TextFollowing (string searchTxt, string value)
        {
            // Returns the rest of searchTxt after the first match of value, or null when either
            // string is null or empty or value is absent. Searching "key:\t5,y" for "key:" returns
            // "\t5,y"; a match at the very end returns an empty string.
            if (!string.IsNullOrEmpty (searchTxt) && !string.IsNullOrEmpty (value)) {
                int index = searchTxt.IndexOf (value);
                if (-1 < index) {
                    int startIndex = index + value.Length;
                    if (startIndex <= searchTxt.Length) {
                        return (searchTxt.Substring (startIndex));
                    }
                }
            }
            return (null);
        }
        //-----

    //-------------------------------------
    public string GetValueFromJSON(string substring)
        {
        // Reads a value by position rather than by parsing JSON: the text after the first
        // occurrence of the key, then the text after the next tab, then everything before the
        // first comma. For {"iFirmwareVersion":\t12,"x":3} that is ":\t12,"x":3}, then 12,"x":3},
        // so 12. A key that is absent, or found at index 0, gives an empty string.
        string resultstring = "";
		if(this.ResponseString.Contains(substring) && this.ResponseString.IndexOf(substring) != 0)
            {
            string afterString = TextFollowing(this.ResponseString, substring);

            Debug.Log(afterString);

            afterString = TextFollowing(afterString, "\t");

            if(afterString.Contains(","))
                {
                afterString = afterString.Split(',')[0];
                resultstring = afterString;
                }
			else if(afterString.Contains("\t"))
			    {
                afterString = afterString.Split(',')[0];
                resultstring = afterString;
                }

            //iDeviceSerialNum":1\t442
            }

        return resultstring;
        }


    //-------------------------------------
    //LogConnectedDeviceList()
    //-------------------------------------
	public void LogConnectedDeviceList()
	{
        // Logs one line per device from the same list the search uses; no port is opened.
        LogFileManager.LogOut("LogConnectedDeviceList()");
        SerialPortUtilityPro.DeviceInfo[] deviceList = SerialPortUtilityPro.GetConnectedDeviceList(serialPort.OpenMethod);

		foreach(SerialPortUtilityPro.DeviceInfo deviceInfo in deviceList)
        {
			Debug.Log("VendorID:" + deviceInfo.Vendor + " DeviceName:" + deviceInfo.SerialNumber);
            LogFileManager.LogOut("VendorID:" + deviceInfo.Vendor + " DeviceName:" + deviceInfo.SerialNumber + " Port:" + deviceInfo.PortName);
        }
    }

    //--------------------------------------------------------
    public void Clicked_TenKeyEnter()
        {
        // Takes the keypad's text as the entry and hides the keypad; nothing happens when
        // Text_TenKey is unassigned.
        if(Text_TenKey != null)
            {
            UpdateField_PatientID(Text_TenKey.text);
            TenKey.gameObject.SetActive(false);
            }
    }

    //-------------------------------------
    public void UpdateField_PatientID(string valuestring)
        {
        // Validates keypad input for the patient ID and sends it to the device when it changed.
        // str is fixed to "iPatientID", so the integer path below is the one taken: digits are
        // kept and everything else dropped, so '12a345' becomes 12345 and '-12' becomes 12.
        string str = "iPatientID";
        GameObject tempgo;
        try
            {
            tempgo = GameObject.Find(str);
            }
        catch
            {
            Debug.Log("error finding gameobject: " + str + " , may not be active");
            LogFileManager.LogOut("error finding gameobject: " + str + " , may not be active");
            return;
            }

        InputField field = InputField_PatientID;
        field.text = valuestring;
        int inputvalue_int = 0;
        string inputstring_onlylegalchars = "";
        bool FlagBadEntry = false;
        bool FlagEntryContainsDash = false;

        if(str[0] == 'i')
            {      
            //have an integer
            foreach (char c in valuestring)
                {
                if ((c >= '0' && c <= '9'))
                    {
                    inputstring_onlylegalchars = inputstring_onlylegalchars + c;
                    }

                // A dash is remembered so an entry of only dashes is not flagged bad; such an
                // entry keeps the value 0.
                if((c == '-'))
                    {
                    FlagEntryContainsDash = true;
                    }
                }

            //if all 
            if((inputstring_onlylegalchars == ""))
                {
                if(FlagEntryContainsDash == false)
                    {
                    FlagBadEntry = true;
                    }
                }
            else
                {
                // A digit run beyond int range makes int.Parse throw OverflowException.
                inputvalue_int = int.Parse(inputstring_onlylegalchars);    
                }
            }
        else
            {     
            //have a float
            foreach (char c in valuestring) {
                if ((c >= '0' && c <= '9') || (c == '.')) {
                    inputstring_onlylegalchars = inputstring_onlylegalchars + c;
                    }
                }

            //if all 
            if((inputstring_onlylegalchars == ""))
                {
                FlagBadEntry = true;
                }
            else
                {
                float.Parse(inputstring_onlylegalchars);    
                }
            }

        //fix field for bad entries
        if(FlagBadEntry == false)
            {
           field.text = inputstring_onlylegalchars;
            }

        field.selectionColor = new Color32(245, 245, 245, 255);
		field.textComponent.color = Color.blue;

        if(str == "iPatientID")
            {
            if(FlagBadEntry == false)
                {
                //good entry
                Flag_PatientID_Selected = true;

                // Splits the number into thousands and the rest for display and file naming: 12345
                // gives 12 and 345, so '12-345'; 7 gives '00-007'; 1234567 gives '1234-567', since
                // '00' only pads and never cuts.
                int value1k = inputvalue_int / 1000;
                int value_hundres = inputvalue_int - (value1k * 1000);
                string PatientIdToFile = value1k.ToString("00") + "-" + value_hundres.ToString("000");
                field.text = PatientIdToFile;
                LogFileManager.sCurrentlySelectedPatientID = PatientIdToFile;
                // Relies on Flag_PatientID_Selected set just above; it loads defaults only once
                // the device has been initialized.
                this.FillActiveFieldsWithDeviceValues();
    
                if(Flag_IsManufacturingApp == false)
                    {
                    this.DetectAndLoadPatientJPG();

                    }

                Flag_FlashingPatientIdFrame = false;
                if(Flag_IsManufacturingApp == false && PatientIdFrameFlashing.activeInHierarchy == true)
                    {
                    PatientIdFrameFlashing.SetActive(false);    
                    }


                // Only a changed ID is sent, as PayloadType 5 with the new value.
                if(CurrentDevice.iPatientID != inputvalue_int)
                    {
                    CurrentDevice.iPatientID = inputvalue_int;
                    string payloadcommand = "{\"PayloadType\": " + ((int)DataType.Write_iPatientID).ToString() + ",\"iPatientID\": " + CurrentDevice.iPatientID.ToString() + "}";
                    LogFileManager.LogOut("sending payload: " + payloadcommand);
                    serialPort.WriteCRLF(payloadcommand);
                    }
                }
            else
                {
                //bad entry. restore original value

                Flag_PatientID_Selected = false;
                // An empty format string formats like ToString(), so the field shows the stored
                // ID, such as '0'.
                field.text = CurrentDevice.iPatientID.ToString("");
                }
            }

        // The caret move to the end happens one frame later through LateUpdate.
        theLastInputField = field;
        FlagTriggerDeselectInputField = true;
        }


    //-----
    public void Clicked_iPatientID()
        {
            // Shows the keypad; Clicked_TenKeyEnter hides it again.
            if(TenKey != null)
                {
                TenKey.gameObject.SetActive(true);
                }
        }
        

    public void KeyboardEdit_iPatientID(string str)
        {
        }  

    //-------------------------------------
    public void InputField_OnValueChanged(string str)
    {
        // The non-manufacturing variant keeps focus on the patient ID field with the editing
        // colors on every change. The manufacturing variant returns when str equals "iPatientID",
        // otherwise does the same and also queues a Select for the next frame through
        // FlagTriggerSelectInputField.
        if(Flag_IsManufacturingApp == false)
            {
            InputField_PatientID.textComponent.color = new Color(0.78f, 0.43f, 0.000f);
            InputField_PatientID.selectionColor = new Color32(168, 206, 255, 192);
            InputField_PatientID.ActivateInputField();
            theLastInputField = InputField_PatientID;
            InputField_PatientID.Select();
            }
        else
            {
            if(str == "iPatientID")
                {
                return;
                }

            InputField field = InputField_PatientID;
            
            field.textComponent.color = new Color(0.78f, 0.43f, 0.000f);
            field.selectionColor = new Color32(168, 206, 255, 192);
            field.ActivateInputField();
            theLastInputField = field;
            FlagTriggerSelectInputField = true;
            field.Select();
            }
        }


    //--------------------------------------------------------
    public void DetectAndLoadPatientJPG()
        {
        LogFileManager.LoadPatientJPG_ToCameraTexture();
        }


    //-------------------------------------
    public void InputField_OnEndEdit(string str)
    {
            // str names the InputField's GameObject, which must be active for GameObject.Find to
            // see it, and its first letter picks the parser: 'i' for integers, anything else for
            // floats. The text is filtered and reformatted, then, by name, stored in CurrentDevice
            // and for some fields sent to the device.
            GameObject tempgo = null;
            try
                {
                tempgo = GameObject.Find(str);
                }
            catch
                {
                Debug.Log("error finding gameobject: " + str + " , may not be active");
                LogFileManager.LogOut("error finding gameobject: " + str + " , may not be active");
                }


            InputField field = tempgo.GetComponent<InputField>();

            // Checks the displayed text component rather than field.text; an empty display returns
            // before any change.
            if(field.textComponent.text == "")
                {
                return;
                }
            string workpiece = field.text;
            int inputvalue_int = 0;
            float inputvalue_float = 0;
            string inputstring_onlylegalchars = "";
            bool FlagBadEntry = false;
            bool FlagEntryContainsDash = false;

            if(str[0] == 'i')
                {      
                //have an integer
                foreach (char c in workpiece)
                    {
                    if ((c >= '0' && c <= '9'))
                        {
                        inputstring_onlylegalchars = inputstring_onlylegalchars + c;
                        }

                    if((c == '-'))
                        {
                        FlagEntryContainsDash = true;
                        }
                    }

                //if all 
                if((inputstring_onlylegalchars == ""))
                    {
                    if(FlagEntryContainsDash == false)
                        {
                        FlagBadEntry = true;
                        }
                    }
                else
                    {
                    inputvalue_int = int.Parse(inputstring_onlylegalchars);    
                    }
                }
            else
                {     
                //have a float
                foreach (char c in workpiece) {
                    // Digits and dots are kept, so '1.2.3' passes the filter and makes float.Parse
                    // throw FormatException; float.Parse also follows the current culture's
                    // decimal separator.
                    if ((c >= '0' && c <= '9') || (c == '.')) {
                        inputstring_onlylegalchars = inputstring_onlylegalchars + c;
                        }
                    }

                //if all 
                if((inputstring_onlylegalchars == ""))
                    {
                    FlagBadEntry = true;
                    }
                else
                    {
                    inputvalue_float = float.Parse(inputstring_onlylegalchars);    
                    }
                }

            //fix field for bad entries
            if(FlagBadEntry == false)
                {
                field.text = inputstring_onlylegalchars;
                }

            field.selectionColor = new Color32(245, 245, 245, 255);
		    field.textComponent.color = Color.blue;
            

            

            // Sets the patient for history viewing: 0 formats to '00-000', which keeps the ID
            // frame flashing instead of loading a photo. It then hides the startup screen,
            // triggers the history button through ButtonManager.instance and hides TabArea.
            if(str == "iPatientID_ViewPatientHistory")
                {
                if(FlagBadEntry == false)
                    {
                    //good entry
                    LogFileManager.LogOut("iPatientID_ViewPatientHistory entry good");
                    iPatientID_ViewPatientHistory = inputvalue_int;
                    int value1k = inputvalue_int / 1000;
                    int value_hundres = inputvalue_int - (value1k * 1000);
                    string PatientIdToFile = value1k.ToString("00") + "-" + value_hundres.ToString("000");
                    LogFileManager.sCurrentlySelectedPatientID = PatientIdToFile;

                    if(Flag_IsManufacturingApp == false)
                        {
                        if(PatientIdToFile == "00-000")
                            {
                            Flag_FlashingPatientIdFrame = true;
                            }
                        else
                            {
                            Flag_FlashingPatientIdFrame = false;
                            this.DetectAndLoadPatientJPG();
                            }
                        }

                    //manually simulate clicking Historyicon
                    StartupScreen.gameObject.SetActive(false);
                    ButtonManager.instance.Button_HistoryClicked();

                    TabArea.gameObject.SetActive(false);
                    }
                else
                    {
                    //bad entry, clear field
                    field.text = "";
                    }
                }

            // Same handling as UpdateField_PatientID, except the photo loads only when the ID
            // changed and the flashing frame is hidden in either variant.
            if(str == "iPatientID")
                {
                if(FlagBadEntry == false)
                    {
                    //good entry
                    Flag_PatientID_Selected = true;

                    int value1k = inputvalue_int / 1000;
                    int value_hundres = inputvalue_int - (value1k * 1000);
                    string PatientIdToFile = value1k.ToString("00") + "-" + value_hundres.ToString("000");
                    field.text = PatientIdToFile;
                    LogFileManager.sCurrentlySelectedPatientID = PatientIdToFile;
                    this.FillActiveFieldsWithDeviceValues();
                    this.Flag_FlashingPatientIdFrame = false;
                    if(PatientIdFrameFlashing.activeInHierarchy == true)
                        {
                        PatientIdFrameFlashing.SetActive(false);    
                        }


                    if(CurrentDevice.iPatientID != inputvalue_int)
                        {
                        CurrentDevice.iPatientID = inputvalue_int;
                        string payloadcommand = "{\"PayloadType\": " + ((int)DataType.Write_iPatientID).ToString() + ",\"iPatientID\": " + CurrentDevice.iPatientID.ToString() + "}";

                        LogFileManager.LogOut("Sending payload: " + payloadcommand);
                            
                        serialPort.WriteCRLF(payloadcommand);

                        if(Flag_IsManufacturingApp == false)
                            {
                            this.DetectAndLoadPatientJPG();
                            }
                        }
                    }
                else
                    {
                    //bad entry, restore original value

                    Flag_PatientID_Selected = false;
                    field.text = CurrentDevice.iPatientID.ToString("");
                    }
                }


            if(str == "fTargetCurrent")
                {
                if(FlagBadEntry == false)
                    {
                    // Values above 10 are capped before storing and sending as PayloadType 12, so
                    // 12.5 becomes 10 and shows '10.0'. A bad entry sends nothing, but the field
                    // is still redrawn from the stored value with one decimal.
                    if(inputvalue_float > 10)
                        {
                        inputvalue_float = 10;

                        }
                    CurrentDevice.fTargetCurrent = inputvalue_float;
                    
                    string payloadcommand = "{\"PayloadType\": " + ((int)DataType.Write_fTargetCurrent).ToString() + ",\"fTargetCurrent\": " + CurrentDevice.fTargetCurrent.ToString() + "}";
                    
                    LogFileManager.LogOut("Sending payload: " + payloadcommand);
                    
                    serialPort.WriteCRLF(payloadcommand);
                    }

                field.text = CurrentDevice.fTargetCurrent.ToString("0.0");
                }

            // Frequency, pulse width and duration are only stored in CurrentDevice here; this
            // method sends no command for them. A bad entry redraws the stored value, with three
            // digits ('130') in one variant and one decimal ('130.0') in the manufacturing one.
            if(str =="fFrequency")
                {
                if(FlagBadEntry == false)
                    {
                    CurrentDevice.fMainPulseFrequency = inputvalue_float;
                    }
                else
                {
                    //bad entry, restore previous value
                if(Flag_IsManufacturingApp == false)
                    {
                    field.text = CurrentDevice.fMainPulseFrequency.ToString("000");
                    }
                else
                    {
                    field.text = CurrentDevice.fMainPulseFrequency.ToString("000.0");     
                    }
                }
            }

            if(str =="fPulseWidth")
                {
                if(FlagBadEntry == false)
                    {
                    CurrentDevice.fMainPulseWidth = inputvalue_float;
                    }
                else
                    {
                    //bad entry, restore previous value
                    
                    if(Flag_IsManufacturingApp == false)
                        {
                        field.text = CurrentDevice.fMainPulseWidth.ToString("000");
                        }
                    else
                        {
                        field.text = CurrentDevice.fMainPulseWidth.ToString("000.0");     
                        }
                    }
                }

            if(str =="fDuration")
                {
                if(FlagBadEntry == false)

                    {
                    CurrentDevice.fDuration = inputvalue_float;
                    }
                else
                    {
                    //bad entry, restore previous value
                    field.text = CurrentDevice.fDuration.ToString("00");
                    }
                }

            // Runs whatever FlagBadEntry says, so an entry with no digits stores and sends 0 as
            // PayloadType 6. It also stops the serial frame flashing and reveals the stimulation
            // panel and button labels.
            if(str =="iDeviceSerialNum")
                {
                CurrentDevice.iDeviceSerialNum = inputvalue_int;

                Flag_FlashingSerialNumberFrame = false;
                SerialNumberFlashingFrame.SetActive(false);

                Stimulation_Container.SetActive(true);

                go_Text_Button_Start.SetActive(true);
                go_Text_Button_Pause.SetActive(true);
                go_Text_Button_Stop.SetActive(true);

                string payloadcommand = "{\"PayloadType\": " + ((int)DataType.Write_iDeviceSerialNum).ToString() + ",\"iDeviceSerialNum\": " + CurrentDevice.iDeviceSerialNum.ToString() + "}";
                LogFileManager.LogOut("Sending payload: " + payloadcommand);
                serialPort.WriteCRLF(payloadcommand);
                }

        theLastInputField = field;
        FlagTriggerDeselectInputField = true;

        }

    //===============================================
    public void ButtonUp(string str)
        {
        // str names the field's GameObject. The text is reduced to digits and dots and stepped:
        // integers by 1; floats by 0.5 below 2 and by 0.1 from 2 upward, clamped to 0..10 and
        // shown with '###0.00', so 1.5 goes to '2.00' and 2.0 to '2.10'.
        GameObject tempgo = GameObject.Find(str);

        InputField field = tempgo.GetComponent<InputField>();

        float inputvalue = 0;
        int inputvalue_int=0;

        string dataInField = field.text;

        string TrimDataInField = "";
        foreach (char c in dataInField) 
            {
            if ((c >= '0' && c <= '9') || (c == '.'))
                {
                TrimDataInField = TrimDataInField + c;
                }
            }

        if(TrimDataInField == null || TrimDataInField == "")
            {
            TrimDataInField = "0";
            }

        // The up button counts an empty or non-numeric field as 0.
        if(str[0] == 'i')
            {
            inputvalue_int = int.Parse(TrimDataInField);
            inputvalue_int ++ ;
            field.text = inputvalue_int.ToString("###0");
            }
        else
            {
            inputvalue = float.Parse(TrimDataInField);
            if(inputvalue < 2)
                {
                inputvalue += 0.5f;

                }
            else
                {
                inputvalue += 0.1f;

                }
            if(inputvalue > 10)
                {
                inputvalue = 10;

                }
            if(inputvalue < 0)
                {
                inputvalue = 0;

                }
            field.text = inputvalue.ToString("###0.00");
            }


        theLastInputField = field;

        // Target current and serial number are sent here, and InputField_OnEndEdit below handles
        // the same field again and sends them too, so each click sends these writes twice; there
        // the target current is also capped and redrawn with one decimal.
        if(str =="fTargetCurrent")
            {
            CurrentDevice.fTargetCurrent = inputvalue;
            string payloadcommand = "{\"PayloadType\": " + ((int)DataType.Write_fTargetCurrent).ToString() + ",\"fTargetCurrent\": " + CurrentDevice.fTargetCurrent.ToString() + "}";
            LogFileManager.LogOut("Sending payload: " + payloadcommand);
            serialPort.WriteCRLF(payloadcommand);
            }

        if(str =="iDeviceSerialNum")

            {

            CurrentDevice.iDeviceSerialNum = inputvalue_int;

            Flag_FlashingSerialNumberFrame = false;
            SerialNumberFlashingFrame.SetActive(false);

            string payloadcommand = "{\"PayloadType\": " + ((int)DataType.Write_iDeviceSerialNum).ToString() + ",\"iDeviceSerialNum\": " + CurrentDevice.iDeviceSerialNum.ToString() + "}";
            LogFileManager.LogOut("Sending payload: " + payloadcommand);
            serialPort.WriteCRLF(payloadcommand);
            }

        // Re-runs the end-of-edit handling on the new text, which is also what stores stepped
        // frequency, width and duration values.
        this.InputField_OnEndEdit(str);

        }

    //-------------------------------------
    public void ButtonDown(string str)
        {
        GameObject tempgo = GameObject.Find(str);

        InputField field = tempgo.GetComponent<InputField>();
        float inputvalue = 0;
        int inputvalue_int= 0;

        string dataInField = field.text;

        string TrimDataInField = "";
        foreach (char c in dataInField) 
            {
            if ((c >= '0' && c <= '9') || (c == '.'))
                {
                TrimDataInField = TrimDataInField + c;
                }
            }

        if(TrimDataInField == null || TrimDataInField == "")
            {
            TrimDataInField = "0";
            }

        // Mirror of ButtonUp with integers floored at 0. Floats drop by 0.5 at or below 2 and by
        // 0.1 above it, so up and down retrace each other: 2.0 goes down to 1.5 and 1.5 back up to
        // 2.0, while 0.3 goes to -0.2 and is clamped to 0.
        if(str[0] == 'i')
            {
            inputvalue_int = int.Parse(TrimDataInField);
            inputvalue_int -- ;
            if(inputvalue_int < 0)
                {
                inputvalue_int = 0;

                }
            field.text = inputvalue_int.ToString("###0");
            }
        else
            {

            inputvalue = float.Parse(TrimDataInField);
            if(inputvalue <= 2)
                {
                inputvalue -= 0.5f;

                }
            else
                {
                inputvalue -= 0.1f;

                }
            if(inputvalue > 10)
                {
                inputvalue = 10;

                }
            if(inputvalue < 0)
                {
                inputvalue = 0;

                }


            field.text = inputvalue.ToString("###0.00");
            }



        theLastInputField = field;

        if(str =="fTargetCurrent")
            {
            CurrentDevice.fTargetCurrent = inputvalue;
            string payloadcommand = "{\"PayloadType\": " + ((int)DataType.Write_fTargetCurrent).ToString() + ",\"fTargetCurrent\": " + CurrentDevice.fTargetCurrent.ToString() + "}";
            LogFileManager.LogOut("Sending payload: " + payloadcommand);
            serialPort.WriteCRLF(payloadcommand);
            }

        if(str =="iDeviceSerialNum")
            {
            CurrentDevice.iDeviceSerialNum = inputvalue_int;
            
            Flag_FlashingSerialNumberFrame = false;
            SerialNumberFlashingFrame.SetActive(false);

            string payloadcommand = "{\"PayloadType\": " + ((int)DataType.Write_iDeviceSerialNum).ToString() + ",\"iDeviceSerialNum\": " + CurrentDevice.iDeviceSerialNum.ToString() + "}";
            LogFileManager.LogOut("Sending payload: " + payloadcommand);
            serialPort.WriteCRLF(payloadcommand);
            }

        this.InputField_OnEndEdit(str);

        }

    //-------------------------------------
    public void ButtonBurstOff_Clicked()
        {
        // Swaps which of the two burst buttons is visible; no command is sent.
        ButtonBurstOff.SetActive(false);
        ButtonBurstOn.SetActive(true);
        }


    //-------------------------------------
    public void ButtonBurstOn_Clicked()
        {
        ButtonBurstOn.SetActive(false);
        ButtonBurstOff.SetActive(true);
        }



    //-------------------------------------
    InputField theLastInputField;
    /// <summary>
    /// Set by input handlers together with theLastInputField; LateUpdate clears it and starts
    /// MoveTextEnd_NextFrame.
    /// </summary>
    bool FlagTriggerDeselectInputField = false;

    IEnumerator MoveTextEnd_NextFrame()
    {
        yield return 0; // Skip the first frame in which this is called.
        // Puts the caret at the end of the text without selecting it.
        theLastInputField.MoveTextEnd(false);
    }

    bool FlagTriggerSelectInputField = false;
    bool DateNotSetFlag = false;

	IEnumerator SelectInputFieldText()
    {
        yield return 0; // Skip the first frame in which this is called.
        // Reselects the field the handler last recorded in theLastInputField.
        theLastInputField.Select();
    }

    //-------------------------------------
    //-------------------------------------
    
    public string StringConversion(string str) {

        // Reads the leading run of hex digits and spaces from str, stopping at the first other
        // character, and writes its hex value to the console when it parses: '1F zz' gives '1F ',
        // which reads as 31.
        string value = string.Empty;
        foreach (char c in str) {
            if ((c >= '0' && c <= '9') || (char.ToUpperInvariant(c) >= 'A' && char.ToUpperInvariant(c) <= 'F') ||
            (c == ' ')) {
                value += c.ToString();
            }
            else {
                break;
            }
        }

        Int32 valint;
        if (Int32.TryParse(value, System.Globalization.NumberStyles.HexNumber | System.Globalization.NumberStyles.AllowLeadingWhite | System.Globalization.NumberStyles.AllowTrailingWhite, null, out valint)) {
            Console.WriteLine(string.Format("'{0}' --> '{1}' --> {2}", str, value, valint));
        }

        //---

        str = "   -10FFXXX";
        // The second scan keeps digits, spaces and dashes up to the first other character: '
        // -10FFXXX' gives '   -10', which TryParse's default integer style reads as -10. This
        // second string is what the method returns.
        value = "";
        foreach (char c in str) {
            if ((c >= '0' && c <= '9') || (c== ' ') || (c=='-'))
                {
                value += c;
                }
            else
                {
                break;
                }
        }

        Int32 valint2;
        if (Int32.TryParse(value, out valint2)) {
            Console.WriteLine(string.Format("'{0}' --> '{1}' --> {2}", str, value, valint2));
        }

        return value;
        }
    }
