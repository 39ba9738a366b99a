// 示例宿主：只扮演游戏本身（载入模块、存档、读档、tick），不属于 Mod。
using System;
using System.IO;
using System.Reflection;
using System.Xml.Linq;
using TaleWorlds.CampaignSystem;
using TaleWorlds.Core;
using TaleWorlds.MountAndBlade;

// 1. 启动：按模块的 SubModule.xml 载入 DLL、建 SubModule 类、调 OnSubModuleLoad
string module = Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "src", "V1.3.x____", "NilvFlatRace");
// Only the first SubModule entry is read. Its DLLName and SubModuleClassType value attributes
// choose the assembly under bin/Win64_Shipping_Client and the class created below.
XElement sub = XDocument.Load(Path.Combine(module, "SubModule.xml")).Root.Element("SubModules").Element("SubModule");
Assembly dll = Assembly.LoadFrom(Path.Combine(module, "bin", "Win64_Shipping_Client", sub.Element("DLLName").Attribute("value").Value));
// With throwOnError set to true, a class name that is not in the DLL throws here instead of
// handing null to CreateInstance.
MBSubModuleBase mod = (MBSubModuleBase)Activator.CreateInstance(dll.GetType(sub.Element("SubModuleClassType").Attribute("value").Value, true));
// Loading runs once, before the campaign exists and before any save, which is the order the game
// uses.
mod.OnSubModuleLoad();

// 2. 种族表与战役：主英雄和几位领主，部分为 nilv_race
FaceGen.Races.AddRange(new[] { "human", "nilv_race" });
Campaign.Current = new Campaign();
Hero.MainHero = NewHero("main_hero", 1, "main_key");
NewHero("lord_1", 1, "key_1");
Hero lord2 = NewHero("lord_2", 1, "key_2");
NewHero("lord_3", 0, "key_3");

// 3. 存档
MBSaveLoad.SaveGame("save_1");

// 4. 读档时游戏按默认种族（0）重建英雄；lord_2 的面容 key 已变
foreach (Hero h in Hero.AllAliveHeroes) h.CharacterObject.Race = 0;
// lord_2's key is changed after the save, so it no longer matches the saved key. Like the changed
// hero in the tests, its race should stay 0 after the tick.
lord2.BodyProperties = new BodyProperties("key_2_changed");

// 5. 读档、一次 tick，再列出各英雄种族
MBSaveLoad.LoadSaveGameData("save_1");
// Races are listed only after one tick following the load, which is the same order the tests use
// before they check restored races.
mod.OnApplicationTick(0.016f);
foreach (Hero h in Hero.AllAliveHeroes)
    Console.WriteLine(h.StringId + "\t" + FaceGen.Races[h.CharacterObject.Race]);

static Hero NewHero(string id, int race, string key)
{
    Hero hero = new Hero { StringId = id, CharacterObject = new CharacterObject { StringId = id, Race = race }, BodyProperties = new BodyProperties(key) };
    Hero.AllAliveHeroes.Add(hero);
    return hero;
}
