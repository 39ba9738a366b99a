/*
 * Keeps campaign characters on the nilv_race race across saving and loading by patching the game's
 * save and load methods with Harmony. Before each of five save methods runs, a prefix writes every
 * living non-main hero whose race is nilv_race, together with the key from its body properties, to
 * a tab-separated roster file. After a load, a postfix stores the save's character visual code and
 * raises a flag. The first application tick that then finds a main hero clears the flag, restores
 * the main hero's race from that code or a face file, and then restores the roster heroes. Every
 * step catches its own exceptions and reports through an appended log file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using HarmonyLib;
using TaleWorlds.Core;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Extensions;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;
using TaleWorlds.SaveSystem.Load;

namespace NilvFlatRace
{
    public class NilvFlatRaceSubModule : MBSubModuleBase
    {
        protected override void OnSubModuleLoad()
        {
            base.OnSubModuleLoad();
            // Each patch class goes through ApplyPatch, which catches its own failure, so one
            // failing target leaves the others attached; this outer catch only covers creating the
            // Harmony instance and the final log call.
            try
            {
                Harmony harmony = new Harmony("mod.nilvflat.race");
                ApplyPatch(harmony, typeof(VisualCodeCapturePatch));
                ApplyPatch(harmony, typeof(SaveAsSnapshotPatch));
                ApplyPatch(harmony, typeof(QuickSaveSnapshotPatch));
                ApplyPatch(harmony, typeof(AutoSaveSnapshotPatch));
                ApplyPatch(harmony, typeof(SaveGameSnapshotPatch));
                ApplyPatch(harmony, typeof(OverwriteAuxSnapshotPatch));
                Log("补丁集已打（视觉码抓取 + 存档 NPC 快照 ×4 入口）");
            }
            catch (Exception ex)
            {
                Log("补丁集加载失败：" + ex.Message);
            }
        }

        // 逐件打补丁：单件失败只记日志，不影响其它补丁
        static void ApplyPatch(Harmony harmony, Type patchClass)
        {
            try
            {
                // CreateClassProcessor reads the HarmonyPatch attribute on the nested class and
                // attaches its Prefix or Postfix to the MBSaveLoad method named there.
                harmony.CreateClassProcessor(patchClass).Patch();
                Log("补丁已打：" + patchClass.Name);
            }
            catch (Exception ex)
            {
                Log("补丁失败（仅此件不碍他件）" + patchClass.Name + "：" + ex.Message);
            }
        }

        protected override void OnApplicationTick(float dt)
        {
            base.OnApplicationTick(dt);
            // Runs every frame but does nothing until a load has set _pendingCheck.
            if (!_pendingCheck) return;
            try
            {
                // While there is no campaign or no main hero, the flag stays set, so the check
                // repeats on later ticks until both exist.
                if (Campaign.Current == null) return;
                CharacterObject co = Hero.MainHero?.CharacterObject;
                if (co == null) return;
                // The flag is cleared before restoring, so the restore runs once per load even
                // when it changes nothing.
                _pendingCheck = false; // 到位即消费，每次读档只跑一次
                // The main hero is handled first through the visual-code path; the roster pass
                // that follows skips the main_hero id.
                TryRestore(co);
                TryRestoreRosterHeroes();
            }
            catch { }
        }

        // 族谱名册文件（数据，非 dll）：每次存档动作前由补丁重写。读档时据此把种族不是 nilv_race
        // 的非主英雄 NPC 归位。主英雄走 TryRestore 那条路。
        static string RosterPath()
        {
            string cfgDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                "Mount and Blade II Bannerlord", "Configs", "ModLogs");
            // This is the same ModLogs folder that Log uses; a failed CreateDirectory is ignored
            // here and only shows up later as a missing file on read or a caught error on write.
            try { Directory.CreateDirectory(cfgDir); } catch { }
            return Path.Combine(cfgDir, "nilv_race_npcs.txt");
        }

        // 读名册：每行「id<TAB>body_key」（body_key 可空），返回 id→key 字典；坏/无名册时返回空字典
        static Dictionary<string, string> ReadRoster()
        {
            Dictionary<string, string> d = new Dictionary<string, string>();
            try
            {
                string p = RosterPath();
                if (!File.Exists(p)) return d;
                string[] lines = File.ReadAllLines(p, Encoding.UTF8);
                for (int i = 0; i < lines.Length; i++)
                {
                    // Trim(' ') removes spaces only, so the tab separator survives even when the
                    // key is empty: for example "lord_1\t" keeps its tab at index 6 and yields id
                    // lord_1 with an empty key.
                    string line = lines[i].Trim(' ');
                    if (line.Length == 0 || line[0] == '#') continue;
                    int tab = line.IndexOf('\t');
                    // A tab at index 0 means an empty id, and -1 means there is no separator; both
                    // kinds of line are dropped.
                    if (tab < 1) continue;
                    string id = line.Substring(0, tab).Trim();
                    string key = line.Substring(tab + 1).Trim();
                    // When an id appears twice, the first line wins.
                    if (id.Length > 0 && !d.ContainsKey(id)) d[id] = key;
                }
            }
            catch { }
            return d;
        }

        // 写名册（全量重写，按 id 排序）：id → 当前 body_props key；空串=无 key
        static void WriteRoster(Dictionary<string, string> roster)
        {
            try
            {
                List<string> outLines = new List<string>();
                // The header starts with '#', which ReadRoster skips, so a written file reads back
                // to the same dictionary.
                outLines.Add("# NilvFlat NPC race snapshot v1 (auto generated; id<TAB>body_key)");
                List<string> ids = new List<string>(roster.Keys);
                // An ordinal sort gives identical file content for the same set of heroes,
                // whatever order the dictionary enumerates in.
                ids.Sort(StringComparer.Ordinal);
                foreach (string id in ids)
                    outLines.Add(id + "\t" + roster[id]);
                File.WriteAllLines(RosterPath(), outLines, Encoding.UTF8);
            }
            catch (Exception ex)
            {
                Log("写 NPC 名单异常：" + ex.Message);
            }
        }

        // 取某 hero 的 body_props key 段（无则 ""）
        static string BodyKeyOf(Hero hero)
        {
            // The key attribute is parsed out of BodyProperties.ToString(); any exception gives an
            // empty key, which later turns off the key check for that hero.
            try { return ExtractKey(hero.BodyProperties.ToString()); }
            catch { return ""; }
        }

        // 快照：全部存活 nilv 英雄（CharacterObject.Race == nilv，主英雄除外）→ 名册。
        // 只在名册有变化时写盘。
        static void TrySnapshotRoster()
        {
            try
            {
                if (Campaign.Current == null) return;
                int nilvIdx = FaceGen.GetRaceOrDefault("nilv_race");
                // A negative index means the race table has no nilv_race, so no snapshot is taken
                // and the existing roster file is left untouched.
                if (nilvIdx < 0) return;
                Dictionary<string, string> live = new Dictionary<string, string>();
                MBReadOnlyList<Hero> heroes = Hero.AllAliveHeroes;
                for (int i = 0; i < heroes.Count; i++)
                {
                    Hero h = heroes[i];
                    if (h == null || h == Hero.MainHero) continue; // 主英雄走 _pendingCheck 路，不入名册
                    CharacterObject co = h.CharacterObject;
                    if (co == null || co.Race != nilvIdx) continue;
                    string id = h.StringId;
                    if (string.IsNullOrEmpty(id)) continue;
                    if (!live.ContainsKey(id)) live[id] = BodyKeyOf(h);
                }
                Dictionary<string, string> old = ReadRoster();
                // 变化检测：id 集合与 key 全等就不写
                bool changed = old.Count != live.Count;
                if (!changed)
                {
                    foreach (KeyValuePair<string, string> kv in live)
                    {
                        string oldKey;
                        if (!old.TryGetValue(kv.Key, out oldKey) || oldKey != kv.Value) { changed = true; break; }
                    }
                }
                // An unchanged roster leaves the file as it is, including its timestamp.
                if (!changed) return;
                WriteRoster(live);
                Log("NPC 种族快照已更新：nilv 英雄 " + live.Count + " 个（原 " + old.Count + "）");
            }
            catch (Exception ex)
            {
                Log("NPC 种族快照异常：" + ex.Message);
            }
        }

        // 名册里按 id 找存活 hero（MBReadOnlyList 用 .Count + 索引枚举）
        static Hero FindAliveHeroById(string id)
        {
            try
            {
                // This is a linear scan of all living heroes, called once per roster entry, so the
                // restore pass costs roster size times hero count.
                MBReadOnlyList<Hero> heroes = Hero.AllAliveHeroes;
                for (int i = 0; i < heroes.Count; i++)
                {
                    Hero h = heroes[i];
                    if (h != null && h.StringId == id) return h;
                }
            }
            catch { }
            return null;
        }

        // 读档后：按存档前写好的名册把非主英雄 NPC 种族拉回 nilv。
        // key 双校：名册 key 非空时须与当前 body_props key 相等才改（防异档误伤）。
        static void TryRestoreRosterHeroes()
        {
            try
            {
                int nilvIdx = FaceGen.GetRaceOrDefault("nilv_race");
                if (nilvIdx < 0) { Log("NPC 归位失败：种族表无 nilv_race"); return; }
                Dictionary<string, string> roster = ReadRoster();
                // A missing or empty roster means there is nothing to restore, and no summary is
                // logged.
                if (roster.Count == 0) return;

                int restored = 0, keyMismatch = 0, nohero = 0;
                foreach (KeyValuePair<string, string> kv in roster)
                {
                    string id = kv.Key;
                    // The snapshot never writes the main hero, but a main_hero line in the file is
                    // still left to TryRestore.
                    if (id == "main_hero") continue; // 主英雄归 TryRestore
                    Hero h = FindAliveHeroById(id);
                    if (h == null) { nohero++; continue; }
                    CharacterObject co = h.CharacterObject;
                    if (co == null) { nohero++; continue; }
                    // Heroes already on nilv_race are not counted in any tally.
                    if (co.Race == nilvIdx) continue; // 已对，无动作
                    string curKey = BodyKeyOf(h);
                    // The guard blocks only when both keys are present and differ. A roster key
                    // "K1" against a current key "K2" is skipped, while a roster key "" against
                    // "K2", or "K1" against an empty current key, is restored anyway.
                    if (kv.Value.Length > 0 && curKey.Length > 0 && kv.Value != curKey)
                    {
                        keyMismatch++;
                        Log("NPC 归位跳过（面容 key 不符，防异档误伤）：" + id);
                        continue;
                    }
                    co.Race = nilvIdx;
                    restored++;
                    Log("NPC 归位：" + id + " → nilv_race（快照名单" + (kv.Value.Length > 0 ? "，面容 key 匹配" : "，无 key 兜底") + "）");
                }
                // The summary is logged only when at least one counter moved.
                if (restored > 0 || keyMismatch > 0 || nohero > 0)
                    Log("NPC 归位汇总：命中 " + restored + " / 跳过 " + keyMismatch + " / 未找到 " + nohero);
            }
            catch (Exception ex)
            {
                Log("NPC 归位异常：" + ex.Message);
            }
        }

        static void TryRestore(CharacterObject co)
        {
            try
            {
                // Only the character with StringId main_hero is handled; any other CharacterObject
                // returns without logging.
                if (co == null || co.StringId != "main_hero") return;
                string basis = RaceRestoreBasis();
                // Both an empty string and the "未归位" sentinel from RaceRestoreBasis mean no
                // evidence was found, so the race the game loaded stays as it is.
                if (basis.Length == 0 || basis == "未归位")
                {
                    Log("读档归位检查：主英雄 race=" + co.Race + "，未命中归位依据，不动");
                    return;
                }
                int nilvIdx = FaceGen.GetRaceOrDefault("nilv_race");
                if (nilvIdx < 0)
                {
                    Log("种族归位失败：种族表无 nilv_race（依据=" + basis + "）");
                    return;
                }
                int before = co.Race;
                if (before == nilvIdx)
                {
                    Log("种族归位：已是 nilv_race，无需改动（依据=" + basis + "）");
                    return;
                }
                co.Race = nilvIdx;
                Log("种族归位：" + before + " → " + nilvIdx + "（nilv_race；归位依据：" + basis + "）");
            }
            catch (Exception ex)
            {
                Log("种族归位异常：" + ex.Message);
            }
        }

        // 归位依据（任一命中即归位）：
        //   ① 读档视觉码种族段 = nilv_race
        //   ② 现役面容（face_lin.txt）与视觉码第 12 段的 key 一致
        // 全未命中 → 返回「未归位」，放原版走。
        static string RaceRestoreBasis()
        {
            // The race segment is checked first, and the face file is read only when that segment
            // does not give nilv_race.
            int segRace = RaceSegment(LoadedVisualCode);
            int nilvIdx = FaceGen.GetRaceOrDefault("nilv_race");
            if (segRace >= 0 && segRace == nilvIdx) return "视觉码种族段=nilv_race";
            string faceFile = ReadFaceLin();
            // The null check matters because the face comparison splits LoadedVisualCode directly.
            if (faceFile.Length > 0 && LoadedVisualCode != null && FaceKeysMatch(faceFile, LoadedVisualCode))
                return "face_lin.txt（面容匹配）";
            return "未归位";
        }

        // 视觉码以 '|' 切分的第 5 段（下标 4）= 种族序号；拿不到返 -1
        static int RaceSegment(string code)
        {
            // For example "x|y|z|w|5" splits into five parts, so seg[4] is "5" and the result is
            // 5; "x|y|z|w" has four parts and gives -1, as does a fifth part that is not a number.
            if (string.IsNullOrEmpty(code)) return -1;
            string[] seg = code.Split('|');
            if (seg.Length <= 4) return -1;
            int idx;
            return int.TryParse(seg[4], out idx) ? idx : -1;
        }

        // 面容文件的 key 与视觉码第 12 段（下标 11）的 key 全等 = 身份信号；缺段或无 key 返 false
        static bool FaceKeysMatch(string faceFile, string visualCode)
        {
            string[] seg = visualCode.Split('|');
            // The code needs at least twelve parts. An empty face key never counts as a match,
            // even when the twelfth part also has no key.
            if (seg.Length <= 11) return false;
            string faceKey = ExtractKey(faceFile);
            string vcKey = ExtractKey(seg[11]);
            return faceKey.Length > 0 && faceKey == vcKey;
        }

        // 从含 key="<key>" 形态的串中取 <key>；取不到返 ""
        static string ExtractKey(string s)
        {
            // For example, in `age="20" key="AB12" x` the search finds key=", adding 5 skips those
            // five characters, and the next quote ends the result "AB12"; without a closing quote
            // the result is "".
            int start = s.IndexOf("key=\"", StringComparison.Ordinal);
            if (start < 0) return "";
            start += 5; // "key=\"" 之后
            int end = s.IndexOf('"', start);
            return end < 0 ? "" : s.Substring(start, end - start);
        }

        // 读现役面容文件：先按 nilvflat_config.json 的 face_preset_path，读不到再回退桌面旧路径；都没有返空。
        static string ReadFaceLin()
        {
            try
            {
                // The configured path wins when it is set and the file exists; otherwise a fixed
                // path under the user's desktop is tried, and only the use of that fallback is
                // logged here.
                string path = FacePresetPathFromConfig();
                if (path.Length > 0 && File.Exists(path)) return File.ReadAllText(path, Encoding.UTF8);
                string fallback = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "逆旅项目", "逆旅项目", "逆旅客户端", "data", "battle", "face_lin.txt");
                if (File.Exists(fallback))
                {
                    Log("nilvflat_config.json 缺失/坏件或路径不存在，回退旧路径：" + fallback);
                    return File.ReadAllText(fallback, Encoding.UTF8);
                }
                return "";
            }
            catch { return ""; }
        }

        // 自 Mod 程序集目录上两级找 nilvflat_config.json，取 face_preset_path；缺文件/缺键/坏件 → ""
        static string FacePresetPathFromConfig()
        {
            try
            {
                string modBinDir = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                // The file is looked for two folders above the assembly's folder, so a dll in
                // X/bin/Client resolves to X/nilvflat_config.json.
                string cfg = Path.GetFullPath(Path.Combine(modBinDir, "..", "..", "nilvflat_config.json"));
                if (!File.Exists(cfg))
                {
                    Log("nilvflat_config.json 不存在（" + cfg + "），回退旧路径");
                    return "";
                }
                string content = File.ReadAllText(cfg, Encoding.UTF8);
                // This is a text search, not a JSON parser: it finds the quoted key name and takes
                // the next quoted string after it as the value.
                int keyIdx = content.IndexOf("\"face_preset_path\"", StringComparison.Ordinal);
                if (keyIdx < 0)
                {
                    Log("nilvflat_config.json 缺 face_preset_path，回退旧路径");
                    return "";
                }
                // 18 is the length of "face_preset_path" including both quotes, so the search
                // starts just past the key, and the first quote found opens the value.
                int firstQuote = content.IndexOf('"', keyIdx + 18);
                if (firstQuote < 0) return "";
                int secondQuote = content.IndexOf('"', firstQuote + 1);
                if (secondQuote < 0) return "";
                string s = content.Substring(firstQuote + 1, secondQuote - firstQuote - 1);
                // Only doubled backslashes are unescaped, so a stored C:\\Games becomes C:\Games.
                return s.Replace("\\\\", "\\");
            }
            catch (Exception e)
            {
                Log("读 nilvflat_config.json 异常：" + e.Message);
                return "";
            }
        }

        /// <summary>
        /// Written by VisualCodeCapturePatch on each load and read by RaceRestoreBasis; an empty
        /// value makes both restore tests fail.
        /// </summary>
        internal static string LoadedVisualCode = "";
        /// <summary>
        /// Set by the load postfix and cleared by OnApplicationTick once a main hero exists.
        /// </summary>
        static bool _pendingCheck = false;
        /// <summary>
        /// Stays empty until a Log call builds and caches the log path.
        /// </summary>
        static string _logPath = "";

        [HarmonyPatch(typeof(MBSaveLoad), "LoadSaveGameData")]
        private static class VisualCodeCapturePatch
        {
            /// <summary>
            /// Harmony passes the return value of LoadSaveGameData as __result. A null result or
            /// null metadata stores an empty code but still sets the flag; if reading the code
            /// throws, the flag keeps its previous value.
            /// </summary>
            static void Postfix(LoadResult __result)
            {
                try
                {
                    LoadedVisualCode = (__result?.MetaData != null) ? (__result.MetaData.GetCharacterVisualCode() ?? "") : "";
                    _pendingCheck = true; // 读档已完成，下一帧主英雄到位后检查
                }
                catch
                {
                    LoadedVisualCode = ""; // 拿不到视觉码：不据此归位
                }
            }
        }

        // 读档 NPC 种族名册：各存档入口前快照一次（当前存活 nilv 英雄 → 名册）。
        [HarmonyPatch(typeof(MBSaveLoad), "SaveAsCurrentGame")]
        private static class SaveAsSnapshotPatch
        {
            /// <summary>
            /// The prefix runs before the save method, so the roster on disk matches the heroes
            /// being saved; all five save patches call this same snapshot.
            /// </summary>
            static void Prefix() { NilvFlatRaceSubModule.TrySnapshotRoster(); }
        } // SaveAsSnapshotPatch

        [HarmonyPatch(typeof(MBSaveLoad), "QuickSaveCurrentGame")]
        private static class QuickSaveSnapshotPatch
        {
            static void Prefix() { NilvFlatRaceSubModule.TrySnapshotRoster(); }
        } // QuickSaveSnapshotPatch

        [HarmonyPatch(typeof(MBSaveLoad), "AutoSaveCurrentGame")]
        private static class AutoSaveSnapshotPatch
        {
            static void Prefix() { NilvFlatRaceSubModule.TrySnapshotRoster(); }
        } // AutoSaveSnapshotPatch

        [HarmonyPatch(typeof(MBSaveLoad), "SaveGame")]
        private static class SaveGameSnapshotPatch
        {
            static void Prefix() { NilvFlatRaceSubModule.TrySnapshotRoster(); }
        } // SaveGameSnapshotPatch

        [HarmonyPatch(typeof(MBSaveLoad), "OverwriteSaveAux")]
        private static class OverwriteAuxSnapshotPatch
        {
            static void Prefix() { NilvFlatRaceSubModule.TrySnapshotRoster(); }
        } // OverwriteAuxSnapshotPatch

        static void Log(string msg)
        {
            try
            {
                // If building the folder throws, _logPath stays empty and the next call tries
                // again; no failure ever leaves Log.
                if (_logPath.Length == 0)
                {
                    string cfgDir = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                        "Mount and Blade II Bannerlord", "Configs", "ModLogs");
                    Directory.CreateDirectory(cfgDir);
                    _logPath = Path.Combine(cfgDir, "nilvflat_race_log.txt");
                }
                // Each line gets an hour-minute-second stamp and a CRLF ending, and the file is
                // only ever appended to.
                File.AppendAllText(_logPath, "[" + DateTime.Now.ToString("HH:mm:ss") + "] " + msg + "\r\n", Encoding.UTF8);
            }
            catch { }
        }
    }
}
