/*
 * Plays the host's part for the example mod: BepInEx loads CWAPI and the mod, Unity runs their
 * Awake, Start and a few frames, then a short session goes through the game as a player would.
 * The game's files go to a new folder of the run's own.
 */
using BepInEx.Bootstrap;
using CWAPI.Saves;
using TMPro;
using UnityEngine;

Application.persistentDataPath = Directory.CreateTempSubdirectory("cwapi-example-").FullName;
Chainloader.Start(typeof(CWAPI.Plugin).Assembly, typeof(ExampleMod.ExamplePlugin).Assembly);
Application.RunFrames(3);

SaveManager.LoadSaveFromFile(1);

var collection = new GameObject("Collection").AddComponent<CollectionCanvasController>();
Application.RunFrames();
collection.GetComponentInChildren<TMP_Dropdown>().value = 4;

var console = new GameObject("Console").AddComponent<ConsoleController>();
Input.PressKey(KeyCode.BackQuote);
Application.RunFrames();
console.GetComponentInChildren<TMP_InputField>().text = "give Example-Item";
Input.ReleaseKey(KeyCode.Return);
Application.RunFrames();

SaveManager.SetChallengeComplete(typeof(ExampleMod.ExampleChallenge));
SaveManager.SaveFileToFile(1);

var savesFolder = Path.Combine(Application.persistentDataPath, "Saves", "Local");
Console.WriteLine($"Modded saves in {savesFolder}: {string.Join(", ", Directory.GetFiles(savesFolder).Select(Path.GetFileName).Order())}");
Console.WriteLine(File.ReadAllText(ModdedSaveManager.GetSaveFilePath(1)));
