/*
 * Holds the patient-treatment sync text and image, and creates the data subfolder for a patient
 * ID. Awake stores the instance for static access.
 */
using System.IO;
using UnityEngine;
using UnityEngine.UI;


//-------------------------------------------------
public class TreatmentsManager : MonoBehaviour
{
    public static TreatmentsManager instance;

    public Text Text_PatientTreatmentSync;
    public Image Image_PatientTreatmentSync;


    //-------------------------------------
    //Awake()
    public void Awake()
        {
        instance = this;
        }


    //-------------------------------------
    //UpdatePatientNameFolder()
    public void UpdatePatientNameFolder(int iPatientID)
        {
        // The folder is named in the file form of the ID: 12345 gives "12-345".
        int value1k = iPatientID / 1000;
        // For 5 this gives "00-005"; IDs of 100000 and up keep every leading digit, so 123456
        // gives "123-456".
        int value_hundres = iPatientID - (value1k * 1000);
        string PatientIdToFile = value1k.ToString("00") + "-" + value_hundres.ToString("000");

        LogFileManager.LogOut("UpdatePatientNameFolder() " + PatientIdToFile);
        // Creating a folder that already exists does nothing.
        Directory.CreateDirectory(Path.Combine(Application.persistentDataPath, PatientIdToFile));
        }
}
