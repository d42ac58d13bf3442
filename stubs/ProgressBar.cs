// Stand-in for the progress-bar widget asset: it only keeps the value that the script sets.
using UnityEngine;

//-------------------------------------------------
public class ProgressBar : MonoBehaviour
{
    public float BarValue;
}
