// Example host: stands in for the game process BepInEx runs in. It loads SeneaL UI, SeneaL API, Jotunn and the
// plug-in through the BepInEx stand-in's chainloader, runs a few frames and unloads them.
using BepInEx.Bootstrap;
using UnityEngine;

Chainloader.Load(typeof(SeneaLUI.UiPlugin), typeof(SeneaL.API.ApiPlugin), typeof(Jotunn.Main), typeof(SoltaTor.Plugin));
for (int frame = 0; frame < 5; frame++) Frames.Step(0.1f);
Chainloader.Unload();
