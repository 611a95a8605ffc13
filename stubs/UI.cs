/*
 * Stand-ins for Unity's UI package (UnityEngine.UI) and TextMeshPro (TMPro), which can't be had
 * here: the components CWAPI reaches, holding their values. Nothing is drawn.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

namespace UnityEngine.UI
{
    public class GridLayoutGroup : MonoBehaviour
    {
        public enum Constraint { Flexible, FixedColumnCount, FixedRowCount }

        public Constraint constraint = Constraint.FixedColumnCount;
        public Vector2 cellSize = new Vector2(100, 100);
    }

    public class Button : MonoBehaviour { }

    public class Image : MonoBehaviour
    {
        public Color color = Color.white;
    }
}

namespace TMPro
{
    public class TextMeshProUGUI : MonoBehaviour
    {
        public Color color = Color.white;
    }

    public class TMP_InputField : MonoBehaviour
    {
        public string text = "";
    }

    public class TMP_Dropdown : MonoBehaviour
    {
        public class OptionData
        {
            public string text;
        }

        private int _value;
        public List<OptionData> options = new List<OptionData>();
        public UnityEvent<int> onValueChanged = new UnityEvent<int>();

        /// <summary>Choosing another option calls onValueChanged, as a player's pick does.</summary>
        public int value
        {
            get => _value;
            set
            {
                if (_value == value) return;
                _value = value;
                onValueChanged.Invoke(value);
            }
        }

        public void AddOptions(List<string> options)
        {
            foreach (var option in options)
                this.options.Add(new OptionData { text = option });
        }
    }
}
