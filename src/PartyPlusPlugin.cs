/*
 * Boots a BepInEx plugin for Valheim that depends on Jotunn. It binds server and client settings
 * into public static fields, applies every Harmony patch in the assembly, and adds a PartyUI
 * component to its own GameObject. Entries in the server section pass through Admin, which flags
 * them as admin-only. Each frame, Update clears PartyNet.Registered while ZNet or ZRoutedRpc is
 * missing. On the host, once that flag is set, Update drives PartyServer.Tick with the frame
 * delta. The Game.Start postfix calls PartyNet.Register.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;

namespace PartyPlus
{
    [BepInPlugin(ModGuid, ModName, ModVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public class PartyPlusPlugin : BaseUnityPlugin
    {
        public const string ModGuid = "com.yourname.partyplus";
        public const string ModName = "PartyPlus";
        public const string ModVersion = "1.6.1";

        /// <summary>
        /// Other classes read these statics through .Value with no plugin reference, for example
        /// ValheimTheme and VanillaBarPatches; they stay null until Awake binds them, so a read
        /// before that throws.
        /// </summary>
        public static ConfigEntry<int> MaxPartySize;
        public static ConfigEntry<float> SyncInterval;
        public static ConfigEntry<float> InviteTimeout;
        public static ConfigEntry<bool> PingsEnabled;
        public static ConfigEntry<float> PingDuration;
        public static ConfigEntry<float> PingMaxDistance;
        public static ConfigEntry<bool> NameplatesEnabled;
        public static ConfigEntry<float> NameplateMaxDistance;

        public static ConfigEntry<KeyboardShortcut> MenuKey;
        public static ConfigEntry<KeyboardShortcut> PingKey;
        public static ConfigEntry<KeyboardShortcut> AcceptKey;
        public static ConfigEntry<KeyboardShortcut> DeclineKey;
        public static ConfigEntry<bool> ShowHud;
        public static ConfigEntry<bool> HudLocked;
        public static ConfigEntry<float> HudX;
        public static ConfigEntry<float> HudY;
        public static ConfigEntry<float> UiScale;
        public static ConfigEntry<bool> UseGameFont;
        public static ConfigEntry<bool> HideVanillaBars;
        public static ConfigEntry<int> DistanceFontSize;
        public static ConfigEntry<float> PingScale;
        public static ConfigEntry<float> PingOpacity;
        public static ConfigEntry<Color> HpColor;
        public static ConfigEntry<Color> HpLowColor;
        public static ConfigEntry<float> HpLowThreshold;

        /// <summary>
        /// Kept so that OnDestroy removes only the patches registered under ModGuid, leaving other
        /// mods' patches on the same methods in place.
        /// </summary>
        private Harmony _harmony;

        /// <summary>
        /// Binding runs before PatchAll and AddComponent, because patched methods and the theme
        /// read these entries and would hit null otherwise.
        /// </summary>
        private void Awake()
        {
            // ---- общие настройки (приходят с сервера) ----
            MaxPartySize = Config.Bind("1 - Сервер", "Максимальный размер пати", 5,
                Admin("Сколько игроков может быть в одном пати.", new AcceptableValueRange<int>(2, 10)));
            // AcceptableValueRange makes BepInEx clamp values from the file or the server into the
            // range, so a value of 0.01 in the config is used as 0.1.
            SyncInterval = Config.Bind("1 - Сервер", "Частота обновления", 0.5f,
                Admin("Как часто (в секундах) сервер рассылает позиции и HP тиммейтов.", new AcceptableValueRange<float>(0.1f, 5f)));
            InviteTimeout = Config.Bind("1 - Сервер", "Время жизни приглашения", 30f,
                Admin("Через сколько секунд приглашение в пати сгорает.", new AcceptableValueRange<float>(5f, 300f)));
            PingsEnabled = Config.Bind("1 - Сервер", "Пинги включены", true,
                Admin("Разрешить пинги для пати.", null));
            PingDuration = Config.Bind("1 - Сервер", "Длительность пинга", 8f,
                Admin("Сколько секунд пинг висит в мире.", new AcceptableValueRange<float>(1f, 60f)));
            PingMaxDistance = Config.Bind("1 - Сервер", "Дальность пинга", 150f,
                Admin("Максимальная дальность луча пинга в метрах.", new AcceptableValueRange<float>(10f, 500f)));
            NameplatesEnabled = Config.Bind("1 - Сервер", "Ники над тиммейтами", true,
                Admin("Показывать ник, HP и дистанцию над тиммейтами (видно сквозь стены).", null));
            NameplateMaxDistance = Config.Bind("1 - Сервер", "Дальность ников", 0f,
                Admin("С какой максимальной дистанции видно ник тиммейта. 0 = без ограничений.", new AcceptableValueRange<float>(0f, 10000f)));

            // ---- личные настройки ----
            MenuKey = Config.Bind("2 - Клиент", "Клавиша меню пати", new KeyboardShortcut(KeyCode.P),
                "Открыть/закрыть меню пати.");
            PingKey = Config.Bind("2 - Клиент", "Клавиша пинга", new KeyboardShortcut(KeyCode.Mouse2),
                "Поставить пинг туда, куда смотришь (по умолчанию колёсико мыши).");
            AcceptKey = Config.Bind("2 - Клиент", "Принять приглашение", new KeyboardShortcut(KeyCode.Y),
                "Быстро принять приглашение в пати.");
            DeclineKey = Config.Bind("2 - Клиент", "Отклонить приглашение", new KeyboardShortcut(KeyCode.N),
                "Быстро отклонить приглашение в пати.");
            ShowHud = Config.Bind("2 - Клиент", "Показывать HUD пати", true,
                "Панель с никами и HP тиммейтов.");
            HudLocked = Config.Bind("2 - Клиент", "HUD заблокирован", true,
                "true = панель пати закреплена на месте. false = свободное перемещение: открой меню пати (или инвентарь) и перетащи панель мышью. Позиция сохраняется сама.");
            HudX = Config.Bind("2 - Клиент", "HUD позиция X", 20f,
                "Отступ панели пати слева (пиксели).");
            HudY = Config.Bind("2 - Клиент", "HUD позиция Y", 260f,
                "Отступ панели пати сверху (пиксели).");
            PingScale = Config.Bind("2 - Клиент", "Размер пинга", 1f,
                new ConfigDescription("Размер метки пинга на экране (1 = обычный, 0.5 = в два раза меньше).", new AcceptableValueRange<float>(0.3f, 2f)));
            PingOpacity = Config.Bind("2 - Клиент", "Прозрачность пинга", 1f,
                new ConfigDescription("Непрозрачность метки пинга (1 = полностью видна, 0.2 = почти прозрачная).", new AcceptableValueRange<float>(0.1f, 1f)));
            HpColor = Config.Bind("2 - Клиент", "Цвет полосы HP", new Color(0.72f, 0.88f, 0.95f),
                "Цвет полосы здоровья тиммейтов (HEX, например B8E0F2FF). Меняется и в меню пати.");
            HpLowColor = Config.Bind("2 - Клиент", "Цвет HP при малом здоровье", new Color(0.95f, 0.30f, 0.22f),
                "Цвет полосы, когда у тиммейта мало здоровья.");
            // DrawHpBar picks HpLowColor only when this is above 0 and the health fraction is at
            // or below it: with 0.3, a bar at 25 of 100 (0.25) turns low-coloured, while at 0 the
            // first test fails for every fraction.
            HpLowThreshold = Config.Bind("2 - Клиент", "Порог малого здоровья", 0.3f,
                new ConfigDescription("При какой доле HP полоса меняет цвет (0.3 = 30%). 0 = никогда.", new AcceptableValueRange<float>(0f, 1f)));
            HideVanillaBars = Config.Bind("2 - Клиент", "Заменять стандартную полосу над тиммейтами", true,
                "Убирает ванильную полосу HP над игроками из твоего пати — вместо неё рисуется полоса PartyPlus (ник, HP, дистанция). У мобов и чужих игроков всё как было.");
            DistanceFontSize = Config.Bind("2 - Клиент", "Размер текста дистанции", 17,
                new ConfigDescription("Размер цифры расстояния до тиммейта и до пинга.", new AcceptableValueRange<int>(10, 32)));

            // ValheimTheme.Init reads this once, behind its _ready guard, so toggling it during a
            // session does not reload the font.
            UseGameFont = Config.Bind("2 - Клиент", "Шрифт игры", true,
                "Использовать шрифт Valheim. Если вместо русских букв квадратики — выключи. Применяется после перезапуска.");
            UiScale = Config.Bind("2 - Клиент", "Масштаб интерфейса", 1f,
                new ConfigDescription("Масштаб всего интерфейса мода.", new AcceptableValueRange<float>(0.5f, 3f)));

            // PatchAll scans this assembly for [HarmonyPatch] classes, which includes
            // Game_Start_Patch below and VanillaBarPatches, and ties them to the ModGuid id.
            _harmony = new Harmony(ModGuid);
            _harmony.PatchAll();

            gameObject.AddComponent<PartyUI>();
            Logger.LogInfo($"{ModName} {ModVersion} загружен");
        }

        /// <summary>
        /// Wraps a description with ConfigurationManagerAttributes.IsAdminOnly, which Jotunn uses
        /// to sync the entry from the server and lock it for non-admin clients; range may be null,
        /// as for the bool entries.
        /// </summary>
        private static ConfigDescription Admin(string desc, AcceptableValueBase range = null)
        {
            return new ConfigDescription(desc, range, new ConfigurationManagerAttributes { IsAdminOnly = true });
        }

        /// <summary>
        /// Registration must be redone for each new session, so the flag drops whenever either
        /// network singleton is gone, for example after leaving a world.
        /// </summary>
        private void Update()
        {
            // после выхода из мира сбрасываем регистрацию, чтобы при следующем входе RPC зарегистрировались заново
            if (ZNet.instance == null || ZRoutedRpc.instance == null)
            {
                PartyNet.Registered = false;
                return;
            }
            // Only the host or dedicated server ticks the party logic, and only after registration
            // has succeeded in this session.
            if (PartyNet.Registered && ZNet.instance.IsServer())
                PartyServer.Tick(Time.deltaTime);
        }

        private void OnDestroy()
        {
            _harmony?.UnpatchSelf();
        }
    }

    /// <summary>
    /// Game.Start is named by string; Harmony resolves it at PatchAll and fails if no such method
    /// exists.
    /// </summary>
    [HarmonyPatch(typeof(Game), "Start")]
    internal static class Game_Start_Patch
    {
        /// <summary>
        /// Runs after Game.Start, which calls Register again for each session after Update has
        /// cleared the flag.
        /// </summary>
        private static void Postfix()
        {
            // RPC должны быть зарегистрированы до первого коннекта, иначе клиент их не знает
            PartyNet.Register();
        }
    }
}
