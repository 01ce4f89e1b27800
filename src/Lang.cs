/*
 * Keeps every config section, key and description in Chinese and English and switches between them
 * at runtime. Lang holds one table row per setting id and picks the column from the En flag; R
 * does the same for inline hint text. LangHost.Init binds the language dropdown and sets En. B
 * then binds each setting under the current-language name, first copying over any unbound stored
 * value found under the other language's name or an older key name. When the dropdown changes,
 * OnLangChanged rewrites each bound entry's definition and description by reflection, rebuilds the
 * ConfigFile entry dictionary under the new keys, saves, drops other-language duplicates and
 * schedules a menu rebuild that MenuRefreshTick performs when polled.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;

namespace GlowSticks
{
    internal static class Lang
    {
        // config 分区名，永远不翻译
        public const string SecLang = "0.Language";
        public const string KeyLang = "Language";

        /// <summary>
        /// Stored by Init because OnLangChanged receives no ConfigFile.
        /// </summary>
        public static ConfigFile Cfg;
        public static ConfigEntry<string> E;
        /// <summary>
        /// True only when the dropdown reads exactly "English". Every Sec/Key/Desc call made by B
        /// reads it, so it must be set first.
        /// </summary>
        public static bool En;

        // {id, 分区中, 分区EN, 键中, 键EN, 说明中, 说明EN}
        private static readonly string[][] T = new string[][]
        {
            new[]{ "enable","1.总开关","1. Master","总开关","Master switch",
                "总开关。关掉后按扔出键不再扔荧光棒。",
                "Master switch. When off, the throw key does nothing." },
            new[]{ "tk","2.扔出","2. Throw","扔出按键","Throw key",
                "扔出一根荧光棒的按键。",
                "Key that throws one glow stick." },
            new[]{ "cd","2.扔出","2. Throw","扔出冷却","Throw cooldown",
                "秒。扔出一根后要等多久才能扔下一根。",
                "Seconds to wait after a throw before the next one." },
            new[]{ "mx","2.扔出","2. Throw","最大根数","Max sticks",
                "最多同时带多少根。",
                "How many sticks you can carry at once." },
            new[]{ "rg","2.扔出","2. Throw","补回间隔","Refill interval",
                "秒。每多少秒补回一根。",
                "Seconds to refill one stick." },
            new[]{ "sp","2.扔出","2. Throw","扔出速度","Throw speed",
                "米/秒。扔出去的速度。",
                "Throw speed in meters per second." },
            new[]{ "lt","3.外观","3. Look","点光源","Point light",
                "荧光棒自带一盏点光源，照亮周围地面。",
                "Each stick carries a point light that lights up the ground around it." },
            new[]{ "lr","3.外观","3. Look","照亮半径","Light range",
                "米。点光源照多远，调大能照一大片但很吃性能。",
                "How far the light reaches, in meters. Bigger covers more ground but costs performance." },
            new[]{ "lp","3.外观","3. Look","光源亮度","Light power",
                "点光源亮度。",
                "Brightness of the point light." },
            new[]{ "lb","3.外观","3. Look","同时点亮盏数","Lit budget",
                "同时点亮最近多少根，其余只留自发光和光晕。调大更亮更吃性能。",
                "How many of the nearest sticks get a real light; the rest keep only their own glow. Higher is brighter and heavier." },
            new[]{ "hud","4.界面","4. HUD","显示剩余条","Show remaining bar",
                "在屏幕左下角显示还剩多少根荧光棒。",
                "Show the remaining-stick bar in the bottom-left corner." },
            new[]{ "gk","5.拾取","5. Pickup","拾取按键","Pickup key",
                "准星对着地上的荧光棒按一下拿起来；拿着时按左键扔出去，再按一次这个键放下。",
                "Aim at a stick on the ground and press to pick it up; while holding, left click throws it and pressing this key again drops it." },
            new[]{ "gr","5.拾取","5. Pickup","拾取距离","Pickup range",
                "米。能捡起多远的荧光棒。",
                "How far away a stick can be picked up, in meters." },
            new[]{ "gd","5.拾取","5. Pickup","手持距离","Hold distance",
                "米。拿在手上时离眼睛多远。",
                "How far the held stick floats from your eyes, in meters." },
            new[]{ "gs","5.拾取","5. Pickup","跟手力度","Spring",
                "越大越黏手，越小越拖沓。",
                "Higher follows your view more tightly, lower feels looser." },
            new[]{ "gp","5.拾取","5. Pickup","阻尼","Damping",
                "越大越不容易晃。",
                "Higher means less wobble." },
            new[]{ "gt","5.拾取","5. Pickup","手持扔出速度","Held throw speed",
                "米/秒。拿着时按左键扔出去的速度。",
                "Speed of a left-click throw while holding a stick, in meters per second." },
            new[]{ "cfix","3.外观","3. Look","颜色模式","Color mode",
                "0 = 每扔一根换一种颜色，依次轮下去；1~8 = 只用下面第 N 种颜色，固定不换。",
                "0 = cycle through the colors below, one per throw; 1-8 = always use that single color." },
            new[]{ "c1","3.外观","3. Look","颜色1（黄）","Color 1 (Yellow)",
                "第1种颜色，十六进制写法 #RRGGBB，默认 #FFDE1A。改完立刻生效。",
                "Slot 1 color as #RRGGBB, default #FFDE1A. Takes effect immediately." },
            new[]{ "c2","3.外观","3. Look","颜色2（红）","Color 2 (Red)",
                "第2种颜色，十六进制写法 #RRGGBB，默认 #FF2E29。改完立刻生效。",
                "Slot 2 color as #RRGGBB, default #FF2E29. Takes effect immediately." },
            new[]{ "c3","3.外观","3. Look","颜色3（绿）","Color 3 (Green)",
                "第3种颜色，十六进制写法 #RRGGBB，默认 #40FF47。改完立刻生效。",
                "Slot 3 color as #RRGGBB, default #40FF47. Takes effect immediately." },
            new[]{ "c4","3.外观","3. Look","颜色4（蓝）","Color 4 (Blue)",
                "第4种颜色，十六进制写法 #RRGGBB，默认 #338CFF。改完立刻生效。",
                "Slot 4 color as #RRGGBB, default #338CFF. Takes effect immediately." },
            new[]{ "c5","3.外观","3. Look","颜色5（白）","Color 5 (White)",
                "第5种颜色，十六进制写法 #RRGGBB，默认 #FFFFFF。改完立刻生效。",
                "Slot 5 color as #RRGGBB, default #FFFFFF. Takes effect immediately." },
            new[]{ "c6","3.外观","3. Look","颜色6（橙）","Color 6 (Orange)",
                "第6种颜色，十六进制写法 #RRGGBB，默认 #FF850D。改完立刻生效。",
                "Slot 6 color as #RRGGBB, default #FF850D. Takes effect immediately." },
            new[]{ "c7","3.外观","3. Look","颜色7（紫）","Color 7 (Purple)",
                "第7种颜色，十六进制写法 #RRGGBB，默认 #B847FF。改完立刻生效。",
                "Slot 7 color as #RRGGBB, default #B847FF. Takes effect immediately." },
            new[]{ "c8","3.外观","3. Look","颜色8（粉）","Color 8 (Pink)",
                "第8种颜色，十六进制写法 #RRGGBB，默认 #FF5CC2。改完立刻生效。",
                "Slot 8 color as #RRGGBB, default #FF5CC2. Takes effect immediately." },
        };

        // 旧版（<=1.1.0）config 用的英文键名，迁移时靠它认出旧条目
        private static readonly string[][] LEG = new string[][]
        {
            new[]{ "enable","enable" }, new[]{ "tk","key" }, new[]{ "cd","cooldown" },
            new[]{ "mx","max" }, new[]{ "rg","regen" }, new[]{ "sp","speed" },
            new[]{ "lt","light" }, new[]{ "lr","lightRange" }, new[]{ "lp","lightPower" },
            new[]{ "lb","lightBudget" }, new[]{ "hud","hud" }, new[]{ "gk","key" },
            new[]{ "gr","range" }, new[]{ "gd","holdDist" }, new[]{ "gs","spring" },
            new[]{ "gp","damp" }, new[]{ "gt","throwSpeed" },
        };

        /// <summary>
        /// Setting ids in table order, filled by the static constructor. Used for reverse lookup in
        /// IdOf and for the sweep in PurgeOther.
        /// </summary>
        public static readonly string[] Ids;

        static Lang()
        {
            Ids = new string[T.Length];
            for (int i = 0; i < T.Length; i++) Ids[i] = T[i][0];
        }

        private static int ix(bool en, int zh, int enIx) { return en ? enIx : zh; }

        /// <summary>
        /// Column pairs are Chinese/English: section 1/2, key 3/4, description 5/6.
        /// </summary>
        public static string Sec(string id, bool en) { return Row(id)[ix(en, 1, 2)]; }
        public static string Key(string id, bool en) { return Row(id)[ix(en, 3, 4)]; }
        public static string Desc(string id, bool en) { return Row(id)[ix(en, 5, 6)]; }

        /// <summary>
        /// Linear search by id. An id not in the table returns the first row instead of throwing.
        /// </summary>
        private static string[] Row(string id)
        {
            for (int i = 0; i < T.Length; i++) if (T[i][0] == id) return T[i];
            return T[0];
        }

        // 旧 config 条目名（<=1.1.0），迁移时用
        public static ConfigDefinition LegacyDef(string id)
        {
            // Old entries were filed under the Chinese section name (column 1) with the legacy
            // key. Because of this, tk and gk can both use "key" yet stay distinct. Ids with no
            // legacy row, such as the color slots, return null.
            for (int i = 0; i < LEG.Length; i++)
                if (LEG[i][0] == id) return new ConfigDefinition(Row(id)[1], LEG[i][1]);
            return null;
        }

        // 代码里直接写的提示文本走这里，按当前语言挑一份
        public static string R(string zh, string en) { return En ? en : zh; }
    }

    /// <summary>
    /// Binds settings under localized names and relabels them live. Every BepInEx internal it
    /// touches is reached by reflection, and most failures are logged or swallowed.
    /// </summary>
    internal static class LangHost
    {
        // 切换语言后要让配置菜单重建一遍，否则会一直显示旧语言。
        private static float _uiRefreshAt;
        private static FieldInfo _fEntries;

        // 必须在任何 B 之前调：B 按当前语言挑分区名和键名
        public static void Init(ConfigFile c)
        {
            // Must come before any call to B, since B reads Lang.En, which is set just below.
            Lang.Cfg = c;
            // 菜单上就是个下拉（中文 / English）
            var d = new ConfigDescription(
                "配置菜单和游戏内提示用的语言，切换后立即生效。 / Language of the config menu and in-game hints. Takes effect immediately.",
                new AcceptableValueList<string>("中文", "English"));
            // If binding with the two-value list throws, it binds again with a plain string
            // description. The setting then still exists, just without the fixed choice list.
            try { Lang.E = c.Bind(Lang.SecLang, Lang.KeyLang, "中文", d); }
            catch { Lang.E = c.Bind(Lang.SecLang, Lang.KeyLang, "中文", "配置菜单和游戏内提示用的语言。 / Language of the config menu and in-game hints."); }
            Lang.En = Lang.E != null && Lang.E.Value == "English";
            // Subscribed only after En is initialized, so the handler's change check compares
            // against the loaded value.
            if (Lang.E != null) Lang.E.SettingChanged += OnLangChanged;
        }

        /// <summary>
        /// Binds id under its current-language definition. Before binding, it looks through the
        /// orphaned entries (loaded from file but not yet bound) for a stored string under the
        /// current name, then the other language's name, then the legacy name. It applies the first
        /// one found. For example, a file last saved in English but loaded with Chinese selected
        /// holds the value only under the English definition, and that value is carried over here.
        /// </summary>
        public static ConfigEntry<T> B<T>(ConfigFile c, string id, T def, AcceptableValueBase range = null)
        {
            var want = new ConfigDefinition(Lang.Sec(id, Lang.En), Lang.Key(id, Lang.En));
            var other = new ConfigDefinition(Lang.Sec(id, !Lang.En), Lang.Key(id, !Lang.En));
            string load = null;
            var orph = Orphans(c);
            if (orph != null)
            {
                if (orph.Contains(want)) load = orph[want] as string;
                else if (orph.Contains(other)) load = orph[other] as string;
                else
                {
                    var old = Lang.LegacyDef(id);
                    if (old != null && orph.Contains(old)) load = orph[old] as string;
                }
            }

            var desc = range != null
                ? new ConfigDescription(Lang.Desc(id, Lang.En), range)
                : new ConfigDescription(Lang.Desc(id, Lang.En));

            // The entry is created with def, and a found non-empty string then overwrites it. A
            // string that fails to parse only logs a warning and keeps the value Bind produced.
            var entry = c.Bind(want, def, desc);
            if (!string.IsNullOrEmpty(load))
            {
                try { entry.SetSerializedValue(load); }
                catch (Exception e) { GlowPlugin.LogWarn("lang migrate " + id + ": " + e.Message); }
            }
            return entry;
        }

        /// <summary>
        /// Relabels in place rather than rebinding, so existing ConfigEntry references held
        /// elsewhere stay valid. Any exception, including from SetBacking, is logged. Entries
        /// relabeled before the failure then keep their new names.
        /// </summary>
        private static void OnLangChanged(object sender, EventArgs e)
        {
            try
            {
                bool en = Lang.E != null && Lang.E.Value == "English";
                // A change event that does not cross languages does nothing.
                if (en == Lang.En) return;
                Lang.En = en;
                var c = Lang.Cfg;

                // 显示名 = 分区名 + 键名；Definition / Description 没有公开 setter，
                // 只能直接改后备字段。
                int n = 0;
                foreach (DictionaryEntry de in EntriesDict(c))
                {
                    var od = de.Key as ConfigDefinition;
                    var oe = de.Value as ConfigEntryBase;
                    if (od == null || oe == null) continue;
                    // The language entry has a fixed section and no table row, so it is skipped.
                    if (od.Section == Lang.SecLang) continue;
                    // Only entries whose current definition matches a table row in either language
                    // are relabeled.
                    string id = IdOf(od);
                    if (id == null) continue;

                    // Read before replacement so BuildDesc can carry over its acceptable values
                    // and tags.
                    var oldDesc = oe.Description;
                    SetBacking(oe, "Definition", typeof(ConfigDefinition),
                        new ConfigDefinition(Lang.Sec(id, en), Lang.Key(id, en)));
                    SetBacking(oe, "Description", typeof(ConfigDescription), BuildDesc(id, en, oldDesc));
                    n++;
                }
                // 字典的键还是旧定义，按新定义重建一份
                RebuildEntries(c);
                // 先落盘本语言，再删另一语言的同义条目。
                c.Save();
                // After the save, any entry or orphan still keyed by the other language's name for
                // any id is removed from memory.
                PurgeOther(c);
                // The menu rebuild is deferred 0.15 s and carried out by MenuRefreshTick.
                _uiRefreshAt = Time.time + 0.15f;
                GlowPlugin.LogInfo("glow lang -> " + (en ? "English" : "中文") + ", relabeled=" + n);
            }
            catch (Exception ex) { GlowPlugin.LogWarn("lang switch: " + ex); }
        }

        /// <summary>
        /// Must be polled repeatedly. It fires at most once per scheduled time, resets the deadline
        /// to 0 before running, and swallows any error from the rebuild.
        /// </summary>
        public static void MenuRefreshTick()
        {
            if (_uiRefreshAt <= 0f) return;
            if (Time.time < _uiRefreshAt) return;
            _uiRefreshAt = 0f;
            try { RefreshMenu(); } catch { }
        }

        /// <summary>
        /// Acts only when both menu types are loaded and the static popup flag exists, is a bool
        /// and is true. It then closes pages layered on top and calls the parameterless create
        /// method, so labels are rebuilt from the relabeled entries.
        /// </summary>
        private static void RefreshMenu()
        {
            Type api = FindType("MenuLib.MenuAPI");
            Type menu = FindType("REPOConfig.ConfigMenu");
            if (api == null || menu == null) return;
            FieldInfo fPopup = menu.GetField("hasPopupMenuOpened",
                BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            if (fPopup == null || fPopup.FieldType != typeof(bool)) return;
            if (!(bool)fPopup.GetValue(null)) return;
            MethodInfo close = api.GetMethod("CloseAllPagesAddedOnTop",
                BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            if (close != null) close.Invoke(null, DefArgs(close));
            MethodInfo create = menu.GetMethod("CreateModMenu",
                BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            if (create != null) create.Invoke(null, null);
        }

        /// <summary>
        /// Fills every parameter blindly: bool gets true, other value types their default and
        /// reference types null. For example, (bool, int, string) becomes {true, 0, null}.
        /// </summary>
        private static object[] DefArgs(MethodInfo m)
        {
            ParameterInfo[] ps = m.GetParameters();
            object[] vals = new object[ps.Length];
            for (int i = 0; i < ps.Length; i++)
            {
                Type pt = ps[i].ParameterType;
                if (pt == typeof(bool)) vals[i] = true;
                else if (pt.IsValueType) vals[i] = Activator.CreateInstance(pt);
                else vals[i] = null;
            }
            return vals;
        }

        /// <summary>
        /// Scans every loaded assembly and returns the first match or null. The per-assembly catch
        /// skips any assembly whose lookup throws despite throwOnError being false.
        /// </summary>
        private static Type FindType(string fullName)
        {
            Assembly[] asms = AppDomain.CurrentDomain.GetAssemblies();
            for (int i = 0; i < asms.Length; i++)
            {
                try
                {
                    Type t = asms[i].GetType(fullName, false);
                    if (t != null) return t;
                }
                catch { }
            }
            return null;
        }

        /// <summary>
        /// Reverse lookup accepting either language's section+key pair. Null means the definition
        /// belongs to no table row.
        /// </summary>
        private static string IdOf(ConfigDefinition d)
        {
            for (int i = 0; i < Lang.Ids.Length; i++)
            {
                string id = Lang.Ids[i];
                if (Lang.Sec(id, true) == d.Section && Lang.Key(id, true) == d.Key) return id;
                if (Lang.Sec(id, false) == d.Section && Lang.Key(id, false) == d.Key) return id;
            }
            return null;
        }

        /// <summary>
        /// Keeps the previous acceptable-value range and tags so validation survives the relabel.
        /// Null tags become an empty array.
        /// </summary>
        private static ConfigDescription BuildDesc(string id, bool en, ConfigDescription old)
        {
            string d = Lang.Desc(id, en);
            if (old == null) return new ConfigDescription(d);
            object[] tags = old.Tags;
            if (tags == null) tags = new object[0];
            return new ConfigDescription(d, old.AcceptableValues, tags);
        }

        // 绕过内部 setter；定位按字段类型 + 名字片段，哪个编译器给自动属性起名风格都能找到
        private static void SetBacking(object entry, string hint, Type fieldType, object value)
        {
            for (Type t = entry.GetType(); t != null; t = t.BaseType)
            {
                FieldInfo[] fs = t.GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                for (int i = 0; i < fs.Length; i++)
                {
                    if (fs[i].FieldType == fieldType && fs[i].Name.Contains(hint))
                    {
                        fs[i].SetValue(entry, value);
                        return;
                    }
                }
            }
            throw new Exception("backing field not found: " + hint);
        }

        /// <summary>
        /// First tries the compiler's auto-property name, then falls back to the first
        /// IDictionary-typed field. A null result is not cached, so the search repeats on the next
        /// call.
        /// </summary>
        private static FieldInfo EntriesField(ConfigFile c)
        {
            if (_fEntries != null) return _fEntries;
            Type t = typeof(ConfigFile);
            var f = t.GetField("<Entries>k__BackingField", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            if (f == null)
            {
                FieldInfo[] fs = t.GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                for (int i = 0; i < fs.Length; i++)
                    if (typeof(IDictionary).IsAssignableFrom(fs[i].FieldType)) { f = fs[i]; break; }
            }
            _fEntries = f;
            return f;
        }

        // 找不到字段时返回空字典，枚举照样工作
        private static IDictionary EntriesDict(ConfigFile c)
        {
            FieldInfo f = EntriesField(c);
            if (f == null) return new Dictionary<object, object>();
            return f.GetValue(c) as IDictionary;
        }

        // 按每个条目当前的 Definition 重建整个字典，再换回字段上
        private static void RebuildEntries(ConfigFile c)
        {
            FieldInfo f = EntriesField(c);
            if (f == null) return;
            IDictionary old = EntriesDict(c);
            if (old == null) return;
            // Creates a dictionary of the same concrete type keyed by each entry's current
            // Definition. The old keys are the pre-switch definitions, so lookups by the new names
            // would miss. Values that are not ConfigEntryBase are dropped.
            IDictionary fresh = (IDictionary)Activator.CreateInstance(f.FieldType);
            foreach (DictionaryEntry de in old)
            {
                ConfigEntryBase e = de.Value as ConfigEntryBase;
                if (e != null) fresh[e.Definition] = e;
            }
            // The rebuilt dictionary replaces the old one on the same ConfigFile instance.
            f.SetValue(c, fresh);
        }

        // ConfigFile.OrphanedEntries：文件里有、但还没绑定的条目（原始字符串值）
        private static IDictionary Orphans(ConfigFile c)
        {
            // Returns null if the field is missing or reading it fails. B treats that as nothing
            // to migrate, and PurgeOther then skips the orphan side.
            try
            {
                FieldInfo f = typeof(ConfigFile).GetField("OrphanedEntries",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (f == null) return null;
                return f.GetValue(c) as IDictionary;
            }
            catch { return null; }
        }

        // 清掉另一种语言的同义条目，免得旧值留在配置里
        private static void PurgeOther(ConfigFile c)
        {
            // Any error during the sweep is swallowed, leaving whatever was already removed.
            try
            {
                IDictionary ch = EntriesDict(c);
                IDictionary orp = Orphans(c);
                for (int i = 0; i < Lang.Ids.Length; i++)
                {
                    var od = new ConfigDefinition(Lang.Sec(Lang.Ids[i], !Lang.En), Lang.Key(Lang.Ids[i], !Lang.En));
                    if (ch != null && ch.Contains(od)) ch.Remove(od);
                    if (orp != null && orp.Contains(od)) orp.Remove(od);
                }
            }
            catch { }
        }
    }
}
