/*
 * Opens the patient history when the history button is clicked. It logs the click, shows the
 * script's PatientHistoryContainer and asks the script to fill it, and Awake stores the instance
 * for static access.
 */
using UnityEngine;


//-------------------------------------------------
public class ButtonManager : MonoBehaviour
{
    public static ButtonManager instance;


    //-------------------------------------
    //Awake()
    public void Awake()
        {
        instance = this;
        }


    //-------------------------------------
    //Button_HistoryClicked()
    public void Button_HistoryClicked()
        {
        LogFileManager.LogOut("Button_HistoryClicked()");

        SPUPTestScriptSimple.instance.PatientHistoryContainer.SetActive(true);
        SPUPTestScriptSimple.instance.ShowPatientHistory();
        }
}
