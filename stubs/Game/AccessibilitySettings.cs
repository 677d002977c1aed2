// Plain stand-in for the game's Settings → Accessibility tab (Valheim.SettingsGui): opening it shows
// the saved values on its toggles; OK saves them and tells the settings window it is done.
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

namespace Valheim.SettingsGui
{
    public delegate void OkActionCompletedHandler();

    public sealed class AccessibilitySettings : MonoBehaviour
    {
        public static readonly Dictionary<string, bool> s_saved = new Dictionary<string, bool>();
        public Toggle m_reduceFlashingLights, m_cameraShake, m_immersiveCamera, m_toggleRun, m_toggleBlockToggle,
            m_depthOfFieldToggle, m_motionblurToggle, m_soundIndicatorsToggle, m_closedCaptionsToggle;

        private IEnumerable<(string, Toggle)> Toggles()
        {
            foreach (FieldInfo f in typeof(AccessibilitySettings).GetFields())
                if (f.GetValue(this) is Toggle t && t != null) yield return (f.Name, t);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnTabOpen(Button okButton, Button backButton)
        {
            foreach (var (name, toggle) in Toggles())
                toggle.SetIsOnWithoutNotify(s_saved.TryGetValue(name, out bool on) && on);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnOkAsync(OkActionCompletedHandler okActionCompleted)
        {
            foreach (var (name, toggle) in Toggles()) s_saved[name] = toggle.isOn;
            okActionCompleted?.Invoke();
        }
    }
}
