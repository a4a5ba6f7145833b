using UnityEngine;
using UnityEngine.UI;

namespace UserInterface.Generic {
	/// <summary>
	/// The tooltip of a button, shown in its tooltip text.
	/// </summary>
	public class TooltipButton : MonoBehaviour {
		[SerializeField] Text m_txtTooltip = null;

		public string TooltipText {
			get { return m_txtTooltip.text; }
			set { m_txtTooltip.text = value; }
		}
	}
}
