// 游戏 TaleWorlds 程序集的替身：Bannerlord 本体不在此重建，只有 Mod、示例与测试调用到的成员，
// 够 Mod 的代码跑起来（载入、存档、读档、tick 由宿主调用）。
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TaleWorlds.CampaignSystem;
using TaleWorlds.Core;
using TaleWorlds.SaveSystem;
using TaleWorlds.SaveSystem.Load;

namespace TaleWorlds.Library
{
    public class MBReadOnlyList<T> : List<T> { }
}

namespace TaleWorlds.Core
{
    public static class FaceGen
    {
        // 种族表由宿主填写；序号即表中下标
        public static readonly List<string> Races = new List<string>();

        public static int GetRaceOrDefault(string raceId) { return Races.IndexOf(raceId); }
    }

    public struct BodyProperties
    {
        readonly string _key;

        public BodyProperties(string key) { _key = key; }

        public override string ToString()
        {
            return string.IsNullOrEmpty(_key) ? "<BodyProperties />" : "<BodyProperties key=\"" + _key + "\" />";
        }
    }
}

namespace TaleWorlds.CampaignSystem
{
    public class Campaign
    {
        public static Campaign Current { get; set; }
    }

    public class CharacterObject
    {
        public string StringId { get; set; }
        public int Race { get; set; }
    }

    public class Hero
    {
        public static Hero MainHero { get; set; }
        public static Library.MBReadOnlyList<Hero> AllAliveHeroes { get; } = new Library.MBReadOnlyList<Hero>();
        public string StringId { get; set; }
        public CharacterObject CharacterObject { get; set; }
        public BodyProperties BodyProperties { get; set; }
    }
}

namespace TaleWorlds.CampaignSystem.Extensions
{
    public static class MetaDataExtensions
    {
        public static string GetCharacterVisualCode(this MetaData metaData)
        {
            string code;
            return metaData.TryGetValue("CharacterVisualCode", out code) ? code : null;
        }
    }
}

namespace TaleWorlds.SaveSystem
{
    public class MetaData : Dictionary<string, string> { }
}

namespace TaleWorlds.SaveSystem.Load
{
    public class LoadResult
    {
        public LoadResult(MetaData metaData) { MetaData = metaData; }
        public MetaData MetaData { get; }
    }
}

namespace TaleWorlds.MountAndBlade
{
    public abstract class MBSubModuleBase
    {
        protected internal virtual void OnSubModuleLoad() { }
        protected internal virtual void OnApplicationTick(float dt) { }
    }

    // 存档只在内存里按存档名留 MetaData；NoInlining：免得 JIT 把小方法内联进调用方、补丁被悄悄绕过
    public static class MBSaveLoad
    {
        static readonly Dictionary<string, MetaData> Saves = new Dictionary<string, MetaData>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static LoadResult LoadSaveGameData(string saveName)
        {
            MetaData metaData;
            // An unknown save name leaves metaData null, so the LoadResult carries null MetaData.
            // Saves exist only in this dictionary while the process runs, unlike the game, which
            // writes save files to disk.
            Saves.TryGetValue(saveName, out metaData);
            return new LoadResult(metaData);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SaveAsCurrentGame(string saveName) { Save(saveName); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void QuickSaveCurrentGame(string saveName) { Save(saveName); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void AutoSaveCurrentGame(string saveName) { Save(saveName); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SaveGame(string saveName) { Save(saveName); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void OverwriteSaveAux(string saveName) { Save(saveName); }

        // 主英雄视觉码：'|' 连接 12 段，第 4 段（自 0 起）种族序号，第 11 段 BodyProperties 文本
        static void Save(string saveName)
        {
            Hero hero = Hero.MainHero;
            // Only segments 4 and 11 are filled. The other ten stay null and join as empty text.
            string[] fields = new string[12];
            fields[4] = hero.CharacterObject.Race.ToString();
            fields[11] = hero.BodyProperties.ToString();
            Saves[saveName] = new MetaData { ["CharacterVisualCode"] = string.Join("|", fields) };
        }
    }
}
