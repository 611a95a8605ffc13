/*
 * Opens and drives the game's own developer console from a hotkey, reaching into
 * ConsoleController's private members by reflection. Plugin.Update calls UpdateConsole every
 * frame. A backquote press looks up the scene's ConsoleController, flips its IsOn flag and invokes
 * its private OnOrOff. While IsOn is true, releasing Return reads the text of the private
 * _inputField and passes it to the private TryExecuteCommand. The reflection handles are static
 * and prefilled by Plugin.Awake, and each is refetched only if it is still null.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using CWAPI.Items;
using HarmonyLib;
using System;
using System.Reflection;
using TMPro;
using UnityEngine;

namespace CWAPI
{
    public class Console
    {
        /// <summary>
        /// Set only by ToggleBuiltInConsole, so Return does nothing until a backquote press has
        /// found a controller; once found it is kept and not searched for again.
        /// </summary>
        private static ConsoleController console;
        public static MethodInfo onOrOffMethod;
        public static MethodInfo tryExecuteCommandMethod;
        public static FieldInfo inputFieldField;
        public static Console Instance;

        public void UpdateConsole()
        {
            if (UnityEngine.Input.GetKeyDown(KeyCode.BackQuote))
                ToggleBuiltInConsole();

            if (console != null && console.IsOn)
                if (UnityEngine.Input.GetKeyUp(KeyCode.Return))
                    ExecuteBuiltInConsoleInput();
        }

        static void ToggleBuiltInConsole()
        {
            if (console == null)
                console = UnityEngine.Object.FindFirstObjectByType<ConsoleController>();

            if (console == null)
            {
                Plugin.Log.LogWarning("ConsoleController not found.");
                return;
            }

            // Only reached when the lookup in Plugin.Awake returned null.
            if (onOrOffMethod == null)
                onOrOffMethod = typeof(ConsoleController).GetMethod("OnOrOff", BindingFlags.Instance | BindingFlags.NonPublic);

            if (onOrOffMethod == null)
            {
                Plugin.Log.LogWarning("ConsoleController.OnOrOff method not found.");
                return;
            }

            // IsOn is flipped here, before OnOrOff is invoked.
            console.IsOn = !console.IsOn;
            onOrOffMethod.Invoke(console, null);
            Plugin.Log.LogInfo("Console toggled: " + console.IsOn);
        }

        static void ExecuteBuiltInConsoleInput()
        {
            if (console == null) return;

            // Each handle is looked up again only if still null; if either is missing, nothing
            // runs and a warning is logged.
            if (inputFieldField == null)
                inputFieldField = typeof(ConsoleController).GetField("_inputField", BindingFlags.Instance | BindingFlags.NonPublic);

            if (tryExecuteCommandMethod == null)
                tryExecuteCommandMethod = typeof(ConsoleController).GetMethod("TryExecuteCommand", BindingFlags.Instance | BindingFlags.NonPublic);

            if (inputFieldField == null || tryExecuteCommandMethod == null)
            {
                Plugin.Log.LogWarning("Console input field or TryExecuteCommand method not found.");
                return;
            }

            var field = inputFieldField.GetValue(console) as TMP_InputField;
            if (field == null)
            {
                Plugin.Log.LogWarning("Console TMP_InputField not found.");
                return;
            }

            // The whole current text goes in as the single argument; this method does not clear
            // the field.
            tryExecuteCommandMethod.Invoke(console, new object[] { field.text });
        }
    }
}
