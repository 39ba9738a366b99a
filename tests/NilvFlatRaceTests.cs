// 按游戏的接法驱动 Mod：由 SubModule.xml 建 SubModule、整轮只 OnSubModuleLoad 一次，再走 MBSaveLoad 与 OnApplicationTick。
// 静态状态共用：同一个类里的测试逐个跑。
using System;
using System.IO;
using System.Reflection;
using System.Xml.Linq;
using HarmonyLib;
using TaleWorlds.CampaignSystem;
using TaleWorlds.Core;
using TaleWorlds.MountAndBlade;
using Xunit;

namespace NilvFlatRace.Tests
{
    public class NilvFlatRaceTests
    {
        /// <summary>
        /// A new GUID folder for each run keeps log, roster and face files from earlier runs out of
        /// the assertions.
        /// </summary>
        static readonly string Home = Path.Combine(Path.GetTempPath(), "nilvflat_" + Guid.NewGuid().ToString("N"));
        static readonly string ModLogs = Path.Combine(Home, "Documents", "Mount and Blade II Bannerlord", "Configs", "ModLogs");
        static readonly string Roster = Path.Combine(ModLogs, "nilv_race_npcs.txt");
        static readonly string LogFile = Path.Combine(ModLogs, "nilvflat_race_log.txt");
        static readonly string FaceLin = Path.Combine(Home, "Desktop", "逆旅项目", "逆旅项目", "逆旅客户端", "data", "battle", "face_lin.txt");
        static readonly Assembly ModAssembly = typeof(NilvFlatRaceSubModule).Assembly;
        /// <summary>
        /// The config sits two folders above the mod assembly. Tests write it to set
        /// face_preset_path, and each test's constructor deletes it, so by default no config is
        /// present.
        /// </summary>
        static readonly string Config = Path.Combine(Path.GetDirectoryName(ModAssembly.Location), "..", "..", "nilvflat_config.json");
        static readonly XElement SubModule;
        static readonly MBSubModuleBase Mod;
        static readonly string LoadLog;

        /// <summary>
        /// This runs once per class, so the mod is created and loaded only once. Any later
        /// OnSubModuleLoad would run against the same static game state.
        /// </summary>
        static NilvFlatRaceTests()
        {
            // Mod 缓存日志路径：首行日志前把 HOME 指到临时目录（Documents、Desktop 须已存在）
            Directory.CreateDirectory(Path.Combine(Home, "Documents"));
            Directory.CreateDirectory(Path.GetDirectoryName(FaceLin));
            Environment.SetEnvironmentVariable("HOME", Home);
            string xml = Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "src", "V1.3.x____", "NilvFlatRace", "SubModule.xml");
            SubModule = XDocument.Load(xml).Root.Element("SubModules").Element("SubModule");
            Mod = (MBSubModuleBase)Activator.CreateInstance(ModAssembly.GetType(SubModule.Element("SubModuleClassType").Attribute("value").Value, true));
            Mod.OnSubModuleLoad();
            // The load log is captured here because every test's constructor deletes LogFile, and
            // the "patch applied" lines are written only during loading.
            LoadLog = File.ReadAllText(LogFile);
        }

        /// <summary>
        /// This runs before every test. It deletes the roster, log, face file and config, and
        /// rebuilds the race table, campaign and a race-0 main hero, so static state from the
        /// previous test does not leak.
        /// </summary>
        public NilvFlatRaceTests()
        {
            File.Delete(Roster);
            File.Delete(LogFile);
            File.Delete(FaceLin);
            File.Delete(Config);
            FaceGen.Races.Clear();
            FaceGen.Races.AddRange(new[] { "human", "nilv_race" });
            Campaign.Current = new Campaign();
            Hero.AllAliveHeroes.Clear();
            Hero.MainHero = NewHero("main_hero", 0, "main_key");
        }

        static Hero NewHero(string id, int race, string key)
        {
            Hero hero = new Hero { StringId = id, CharacterObject = new CharacterObject { StringId = id, Race = race }, BodyProperties = new BodyProperties(key) };
            Hero.AllAliveHeroes.Add(hero);
            return hero;
        }

        // 读档：游戏按默认种族 0 重建英雄，再读存档数据；下一帧 tick
        static void LoadAndTick(string saveName)
        {
            // Every race is reset to 0 before loading, so any race 1 seen afterwards can only come
            // from the mod's restore on the tick.
            foreach (Hero hero in Hero.AllAliveHeroes) hero.CharacterObject.Race = 0;
            MBSaveLoad.LoadSaveGameData(saveName);
            Mod.OnApplicationTick(0.016f);
        }

        [Fact]
        public void Load_PatchesAllSixEntryPointsAndLogsEach()
        {
            Assert.Equal(SubModule.Element("DLLName").Attribute("value").Value, Path.GetFileName(ModAssembly.Location));
            foreach (string method in new[] { "LoadSaveGameData", "SaveAsCurrentGame", "QuickSaveCurrentGame", "AutoSaveCurrentGame", "SaveGame", "OverwriteSaveAux" })
                Assert.Contains("mod.nilvflat.race", Harmony.GetPatchInfo(typeof(MBSaveLoad).GetMethod(method)).Owners);
            Type[] patches = typeof(NilvFlatRaceSubModule).GetNestedTypes(BindingFlags.NonPublic);
            // The mod must have exactly six non-public nested types, and each must appear by name
            // in the load log.
            Assert.Equal(6, patches.Length);
            foreach (Type patch in patches)
                Assert.Contains("补丁已打：" + patch.Name, LoadLog);
        }

        [Fact]
        public void Save_WritesSortedNilvRosterAtEachEntryPointOnlyWhenChanged()
        {
            Hero.MainHero.CharacterObject.Race = 1;
            NewHero("lord_b", 1, "key_b");
            NewHero("lord_a", 1, "key_a");
            NewHero("lord_c", 0, "key_c");
            MBSaveLoad.SaveGame("save");
            // The roster has a header, then only race-1 NPCs sorted by id: lord_a comes before
            // lord_b despite being created later. The main hero and race-0 lord_c are left out.
            Assert.Equal(new[] { "# NilvFlat NPC race snapshot v1 (auto generated; id<TAB>body_key)", "lord_a\tkey_a", "lord_b\tkey_b" }, File.ReadAllLines(Roster));

            DateTime old = new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            // The write time is backdated, then the same roster is saved again. An unchanged
            // timestamp proves the file is not rewritten when its content is identical.
            File.SetLastWriteTimeUtc(Roster, old);
            MBSaveLoad.SaveGame("save");
            Assert.Equal(old, File.GetLastWriteTimeUtc(Roster));

            // The roster is deleted before each entry point, so every one of the five save methods
            // must write it again by itself.
            foreach (Action<string> save in new Action<string>[] { MBSaveLoad.SaveAsCurrentGame, MBSaveLoad.QuickSaveCurrentGame, MBSaveLoad.AutoSaveCurrentGame, MBSaveLoad.SaveGame, MBSaveLoad.OverwriteSaveAux })
            {
                File.Delete(Roster);
                save("save");
                Assert.True(File.Exists(Roster));
            }
        }

        [Fact]
        public void MainHeroRestore_ByRaceSegmentOrFaceFile()
        {
            Hero.MainHero.CharacterObject.Race = 1;
            MBSaveLoad.SaveGame("nilv");
            LoadAndTick("nilv");
            // Race 1 is stored as segment 4 of the saved visual code, and the tick restores it
            // after the reset to 0.
            Assert.Equal(1, Hero.MainHero.CharacterObject.Race);

            Hero.MainHero.CharacterObject.Race = 0;
            MBSaveLoad.SaveGame("human");
            LoadAndTick("human");
            Assert.Equal(0, Hero.MainHero.CharacterObject.Race);
            // The save says 0 and no face file exists, so the race stays 0 and the log records
            // that no restore basis was found.
            Assert.Contains("未命中归位依据", File.ReadAllText(LogFile));

            // 无配置：桌面旧路径的面容文件 key 与视觉码第 12 段一致
            File.WriteAllText(FaceLin, "<BodyProperties key=\"main_key\" />");
            LoadAndTick("human");
            // Segment 4 still says 0, but the face file key matches the saved body text main_key,
            // so the race becomes 1.
            Assert.Equal(1, Hero.MainHero.CharacterObject.Race);

            // 配置的 face_preset_path 优先于桌面旧路径
            string preset = Path.Combine(Home, "preset.txt");
            File.WriteAllText(preset, "<BodyProperties key=\"main_key\" />");
            File.WriteAllText(FaceLin, "<BodyProperties key=\"other_key\" />");
            File.WriteAllText(Config, "{ \"face_preset_path\": \"" + preset + "\" }");
            LoadAndTick("human");
            File.Delete(Config);
            // Only the preset file holds main_key; FaceLin holds other_key. A result of 1 shows
            // that the configured path is read instead of the desktop file.
            Assert.Equal(1, Hero.MainHero.CharacterObject.Race);

            File.WriteAllText(FaceLin, "<BodyProperties key=\"main_key\" />");
            FaceGen.Races.Remove("nilv_race");
            LoadAndTick("human");
            Assert.Equal(0, Hero.MainHero.CharacterObject.Race);
            // The face file matches, but nilv_race has been removed from the table, so the restore
            // fails, the race stays 0 and the failure is logged.
            Assert.Contains("种族归位失败：种族表无 nilv_race", File.ReadAllText(LogFile));
        }

        [Fact]
        public void Tick_WaitsForMainHeroAndRunsOncePerLoad()
        {
            Hero main = Hero.MainHero;
            main.CharacterObject.Race = 1;
            MBSaveLoad.SaveGame("nilv");
            Hero.MainHero = null;
            // The first tick runs while MainHero is null. The main hero's race must still be
            // restored on the next tick, once MainHero is set.
            LoadAndTick("nilv");
            Hero.MainHero = main;
            Mod.OnApplicationTick(0.016f);
            Assert.Equal(1, main.CharacterObject.Race);

            main.CharacterObject.Race = 0;
            Mod.OnApplicationTick(0.016f);
            // A tick after the restore has already run leaves the race at 0, so the restore runs
            // once per load, not on every tick.
            Assert.Equal(0, main.CharacterObject.Race);
        }

        [Fact]
        public void NpcRestore_ListedHeroesUnlessKeyDiffers()
        {
            Hero matching = NewHero("lord_a", 1, "key_a");
            Hero changed = NewHero("lord_b", 1, "key_b");
            // A hero with an empty key is still restored: matching and noKey make the 2 hits in
            // the summary below.
            Hero noKey = NewHero("lord_e", 1, "");
            Hero gone = NewHero("lord_gone", 1, "key_g");
            MBSaveLoad.SaveGame("save");
            // lord_gone is listed in the saved roster but is no longer alive at load, so it counts
            // as the 1 not found.
            Hero.AllAliveHeroes.Remove(gone);
            // lord_b's key now differs from the roster, so it is the 1 skipped and keeps race 0.
            changed.BodyProperties = new BodyProperties("key_b_changed");
            LoadAndTick("save");
            Assert.Equal(1, matching.CharacterObject.Race);
            Assert.Equal(0, changed.CharacterObject.Race);
            Assert.Equal(1, noKey.CharacterObject.Race);
            Assert.Contains("NPC 归位汇总：命中 2 / 跳过 1 / 未找到 1", File.ReadAllText(LogFile));
        }
    }
}
