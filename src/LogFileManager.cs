/*
 * Appends timestamped lines to LogFile.txt in the data folder and loads the selected patient's
 * photo into the camera picture. Both methods are static. The photo path comes from the static
 * sCurrentlySelectedPatientID, while the picture is reached through the instance that Awake
 * stores, so loading needs Awake to have run first.
 */
using System;
using System.IO;
using UnityEngine;
using UnityEngine.UI;


//-------------------------------------------------
public class LogFileManager : MonoBehaviour
{
    public static string sCurrentlySelectedPatientID = "";

    // The camera picture in Camera_Container, where the patient's photo is shown.
    public RawImage RawImage_CameraTexture;

    static LogFileManager instance;


    //-------------------------------------
    //Awake()
    public void Awake()
        {
        instance = this;
        }


    //-------------------------------------
    //LogOut()
    public static void LogOut(string theText)
        {
        // Each call opens the file and appends one line to it, creating the file if it is missing;
        // the folder itself must already exist.
        File.AppendAllText(Path.Combine(Application.persistentDataPath, "LogFile.txt"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + theText + "\n");
        }


    //-------------------------------------
    //LoadPatientJPG_ToCameraTexture()
    public static void LoadPatientJPG_ToCameraTexture()
        {
        // The photo sits in a folder named after the ID, so ID X gives X/X.jpg. An empty ID gives
        // ".jpg" directly in the data folder.
        string filename = Path.Combine(Application.persistentDataPath, sCurrentlySelectedPatientID, sCurrentlySelectedPatientID + ".jpg");

        // Without a photo the picture is left empty, so no earlier patient's photo stays.
        instance.RawImage_CameraTexture.texture = null;

        if(File.Exists(filename))
            {
            Texture2D texture = new Texture2D(2, 2);
            texture.LoadImage(File.ReadAllBytes(filename));
            instance.RawImage_CameraTexture.texture = texture;
            LogOut("LoadPatientJPG_ToCameraTexture() " + filename);
            }
        }
}
