using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;

namespace ValheimMods.Shared {
	internal static class Hotkeys {
		// modifiers a key combo can involve
		private static readonly KeyCode[] ModifierKeys = {
			KeyCode.LeftShift, KeyCode.RightShift, KeyCode.LeftControl, KeyCode.RightControl,
			KeyCode.LeftAlt, KeyCode.RightAlt, KeyCode.LeftMeta, KeyCode.RightMeta,
		};

		// A keycode's "/Keyboard/..." path, resolved by name.
		private static readonly MethodInfo s_keyCodeToPath =
			AccessTools.TypeByName("RewiredExtensions.KeyUtils")?.GetMethod("KeyCodeToKeyboardPath");

		public static bool Pressed(ConfigEntry<KeyboardShortcut> entry) {
			KeyboardShortcut shortcut = entry.Value;
			// A combo fires only on the frame the main key goes down; holding the key never
			// repeats it.
			if (shortcut.MainKey == KeyCode.None || !ZInput.GetKeyDown(shortcut.MainKey)) return false;
			List<KeyCode> modifiers = shortcut.Modifiers.ToList();
			if (modifiers.Any(key => !ZInput.GetKey(key))) return false; // missing a required one
			// Extra modifiers that are held but not listed reject the combo, so Ctrl+K never sets
			// off a plain K binding; the main key itself is no extra.
			return !ModifierKeys.Any(key => key != shortcut.MainKey && !modifiers.Contains(key) && ZInput.GetKey(key)); // unlisted extra
		}

		public static bool IsBoundToUse(KeyCode key) {
			// Without the key-path helper, which is found by name, the answer is always false.
			if (key == KeyCode.None || ZInput.instance == null || s_keyCodeToPath == null) return false;
			ZInput.ButtonDef use = ZInput.instance.GetButtonDef("Use");
			if (use?.ButtonAction == null) return false;
			string path = s_keyCodeToPath.Invoke(null, new object[] { key, false }) as string;
			if (string.IsNullOrEmpty(path)) return false;
			InputControl control = InputSystem.FindControl(path);
			foreach (InputBinding binding in use.ButtonAction.bindings) {
				string effective = binding.effectivePath;
				if (string.IsNullOrEmpty(effective)) continue;
				if (string.Equals(effective, path, System.StringComparison.OrdinalIgnoreCase)) return true;
				// A plain path comparison misses wildcard or alias bindings, so the resolved
				// control is also matched against each binding's pattern.
				if (control != null && InputControlPath.Matches(effective, control)) return true;
			}
			return false;
		}

		// Any input UI is open?
		public static bool IsTyping()
			=> Console.IsVisible() || TextInput.IsVisible() || Menu.IsVisible()
			|| Minimap.InTextInput() || Chat.instance && Chat.instance.HasFocus();
	}
}
