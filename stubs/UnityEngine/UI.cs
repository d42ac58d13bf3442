// Stand-in for Unity's UI widgets: only the members that the project's code calls.
namespace UnityEngine.UI
{
    //-------------------------------------------------
    public class Text : Component
    {
        public string text = "";
        public Color color;
    }

    //-------------------------------------------------
    public class Image : Component
    {
        public Color color;
    }

    //-------------------------------------------------
    public class RawImage : Component
    {
        public Texture texture;
    }

    //-------------------------------------------------
    // The text is shown by its textComponent at once.
    public class InputField : Component
    {
        string Value = "";
        public Text textComponent = new Text();
        public Color selectionColor;

        public string text
            {
            get { return Value; }
            set { Value = value; textComponent.text = value; }
            }

        public void MoveTextEnd(bool shift)
            {
            }

        public void Select()
            {
            }

        public void ActivateInputField()
            {
            }
    }
}
