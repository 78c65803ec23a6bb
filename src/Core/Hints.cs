/*
 * Holds the editor's fixed knowledge about game config files, keyed by config name. It covers
 * field grouping and order for the editing panel, enum choices by field name, numeric and
 * required-field rules, nested-record layouts and blank templates for new records. Categories is
 * the one source for grouping: at type initialization BuildLookup inverts it into categoryLookup,
 * which Category reads, while Order walks Categories itself to number fields. Canonical folds
 * every clothes config into one shared hint name before Order and Category look anything up, so
 * all clothes files share one layout. Group labels inside Categories pass through Loc.T once, when
 * the static fields initialize, so Loc.SetLanguage has to run before Hints is first touched; the
 * fallback labels in Category are translated again on every call.
 */
using Newtonsoft.Json.Linq;

namespace WarhoundsModEditor.Core;

/// <summary>
/// Подсказки к полям и перечисления для выбора. Всё зашито в редактор, потому что по данным их не
/// найти: в данных есть только пример, а какие значения бывают и за что они отвечают — это механика
/// игры.
/// </summary>
public static class Hints
{
    /// <summary>
    /// Config names used as keys in every table here and as the arms of the switch in
    /// NewEntryTemplate, which is why they must stay const. Dictionary lookups compare strings
    /// exactly, so callers must pass these names in this exact form, including the forward-slash
    /// folder prefix on the two module configs.
    /// </summary>
    public const string Abilities = "Abilities";
    public const string Weapons = "Modules/WeaponModuleConfig";
    public const string Items = "Modules/ItemModuleConfig";
    /// <summary>
    /// Shop is the only config in Flatten: each Shop record keeps a template-shaped object under
    /// its data field, and that object is laid out with the Templates hints.
    /// </summary>
    public const string Templates = "CharacterTemplates";
    public const string Shop = "CharactersShop";
    /// <summary>
    /// The two spawn configs use PascalCase field names, unlike the other configs, so their entries
    /// in every table below are spelled in that case too.
    /// </summary>
    public const string SpawnPower = "AreaSpawnEnemyPowerConfig";
    public const string SpawnPacks = "AreaSpawnPackConfig";

    // ------------------------------------------------------------------------------------------
    // Порядок, группы и особые поля.
    // ------------------------------------------------------------------------------------------

    static readonly Dictionary<string, (string, string[])[]> Categories = new()
    {
        [Abilities] = new (string, string[])[]
        {
            (Loc.T("1. Основное"), new[] { "title", "description", "icon", "abilityType", "abilityTargetType", "isPassive" }),
            (Loc.T("2. Показ в интерфейсе"), new[]
            {
                "showInPanel", "panelViewType", "showInWeaponPanel", "hideInPanelIfUnavailable", "hideInInfoPanel",
                "hideInCharacterInfoWidget", "hideChances", "showForUse", "colorForUse", "highlightable", "ignoreBuffsInPropertyView",
            }),
            (Loc.T("3. Цена и заряды"), new[]
            {
                "actionPointPrice", "isSpendAllActionPoints", "canSpendAttackPoints", "canBeUsedWhenOutOfActionPoints",
                "charges", "limited", "canRecharge", "rechargeDuration", "freeUsesForMission", "freeUsesForTurn",
            }),
            (Loc.T("4. Бой"), new[]
            {
                "triggerOverwatch", "availableWhileCarryingBody", "disableDamageReactionDuringAbility",
                "finishIncapacitated", "useCurrentBase", "abilityWeaponClass", "statusEffects",
            }),
            (Loc.T("5. Параметры способности"), new[] { "abilitySettings" }),
            (Loc.T("6. Анимация и эффекты"), new[] { "abilityAnimationTrigger", "abilityAnimationIndex", "animationSpeed", "vfxIdent", "vfxSoundIdent" }),
            (Loc.T("7. Звук"), new[]
            {
                "abilityUseSound", "abilitySoundEffect", "abilityIntermediateSound", "abilityEndSound", "abilityStartFoleySound",
                "abilityIntermediateFoleySound", "abilityEndFoleySound", "abilityUseReplicaSound", "abilityUsePreReplicaSound", "playGenericAttackSound",
            }),
        },

        [Weapons] = new (string, string[])[]
        {
            (Loc.T("1. Основное"), new[]
            {
                "ident", "itemName", "itemDescription", "itemDescriptionLoot", "tier",
                "weaponClass", "price", "sellPrice", "faction", "reputation",
            }),
            (Loc.T("2. Бой"), new[]
            {
                "minDamage", "maxDamage", "damageForArmor", "ignoreArmor", "damageForStruct", "damageResistType",
                "criticalDamageChance", "criticalDamageMod", "charges", "doNotShowCharges", "range", "idealRange", "weaponRange", "missShotSettings", "bulkiness",
                "shootSpeed", "ragdollImpulseForce", "ignoreHeadshotRagdoll", "isDual",
            }),
            (Loc.T("3. Способности и доступ"), new[] { "abilities", "inventorySlot", "availableCharacterClass" }),
            (Loc.T("4. Показ"), new[]
            {
                "itemIcon", "iconSmall", "combatItemIcon", "emptyIcon", "modelKey", "animatorId", "showInUI", "stackableInStorage", "itemCharacteristicsType",
            }),
            (Loc.T("5. Звук"), new[] { "abilityUseSound", "abilityReloadSound", "abilityReloadFoleySound", "startShotSound", "stopShotSound" }),
        },

        [Items] = new (string, string[])[]
        {
            (Loc.T("1. Основное"), new[]
            {
                "ident", "itemName", "itemDescription", "itemDescriptionLoot", "itemType", "tier",
                "price", "sellPrice", "charges", "maxStoredAmount", "faction", "reputation",
            }),
            (Loc.T("2. Действие"), new[] { "abilitiesSettings", "AbilitiesSettings", "dependAbilities", "armorSettings", "characterProperty", "triggerOverwatch" }),
            (Loc.T("3. Слоты и доступ"), new[] { "inventorySlot", "openedInventorySlots", "availableCharacterClass" }),
            (Loc.T("4. Показ"), new[] { "itemIcon", "iconSmall", "showInUI", "stackableInStorage", "itemCharacteristicsType", "abilityUseSound" }),
        },

        [Templates] = new (string, string[])[]
        {
            (Loc.T("1. Основное"), new[]
            {
                "characterClass", "level", "exp", "maxExp", "genderType",
                "uniqueCharacter", "isDrone", "equipmentTier", "metaInfoIdent", "replicaIdent", "dlcRequirement",
            }),
            (Loc.T("2. Модули и способности"), new[] { "modules", "CharacterAbilities", "characterAbilities", "inventorySlots", "property", "propertyBuffs" }),
            (Loc.T("3. Найм"), new[] { "price", "sellPrice", "pricePerMonth", "arriveTimeDays", "hideForShop" }),
            (Loc.T("4. Поведение в бою"), new[]
            {
                "canTakeCover", "minSpreadDist", "spreadMultiplier",
                "statusEffectTypeImmunities", "statusEffectImmunities", "buffTypeImmunities", "injury",
            }),
        },

        // Найм: общие настройки, правила ротации, записи найма и служебные поля сохранения.
        [Shop] = new (string, string[])[]
        {
            (Loc.T("0. Общие настройки найма"), new[] { "crewSalary", "firingTimeout" }),
            (Loc.T("0. Правило ротации"), new[] { "startOfRotation", "dayOfUpdate", "dayOfClear", "maxAmount", "newAddProbability", "clearRules" }),
            (Loc.T("0. Запись найма"), new[] { "ident", "availableForSelection" }),
            (Loc.T("9. Служебные поля сохранения"), new[]
            {
                "CharacterType", "LevelBeforeMission", "Experience", "ExperienceForCurrentBattle",
                "lastMinHp", "firedData", "additionalExperiencePercent", "lastAccumulatedDamage", "wasIncapacitated",
                "pendingClassSelection",
            }),
        },

        // Правило спавна: когда срабатывает и из каких наборов врагов выбирать.
        [SpawnPower] = new (string, string[])[]
        {
            (Loc.T("1. Когда срабатывает правило"), new[] { "SpawnType", "PowerMin", "PowerMax", "FactionName" }),
            (Loc.T("2. Наборы врагов на выбор"), new[] { "AreaSpawnPacks" }),
        },

        // Набор врагов: основной состав и добавки по сложности.
        [SpawnPacks] = new (string, string[])[]
        {
            (Loc.T("1. Основной состав"), new[] { "MaxSpawnCount", "ForceSpawnTemplateNames", "Shuffle", "TeamToSpawnInto" }),
            (Loc.T("2. Добавки по сложности"), new[] { "EnemiesAmountNormal", "EnemiesAmountHard", "NightmareMissionDifficultyTemplateNames" }),
        },

        // Одежда: пол, категория и исходные ассеты предмета.
        [ClothesTextures.HintConfig] = new (string, string[])[]
        {
            (Loc.T("1. Предмет"), new[] { "gender", "itemCategory", "sourceFbx", "spawnFromAddressables", "prefabAddressable" }),
        },
    };

    /// <summary>Файлы, записи которых вложены в поле и устроены как записи другого файла.</summary>
    public static readonly Dictionary<string, (string FieldName, string ConfigName)> Flatten = new()
    {
        [Shop] = ("data", Templates),
    };

    /// <summary>
    /// Inverts Categories into config → (field → group label), so Category finds a field's group
    /// with two hash lookups instead of scanning every group list.
    /// </summary>
    static Dictionary<string, Dictionary<string, string>> BuildLookup()
    {
        var result = new Dictionary<string, Dictionary<string, string>>();
        // Every config in Categories gets an entry, even one with a single group; Category's
        // ContainsKey check relies on this to tell configs with curated groups from unlisted ones.
        foreach (var (config, groups) in Categories)
        {
            var fields = new Dictionary<string, string>();
            // Indexer assignment rather than Add: if a field name were listed under two groups of
            // one config, the later group would silently win here, while Order would still report
            // the earlier position.
            foreach (var (group, names) in groups)
                foreach (var name in names)
                    fields[name] = group;
            // Stored under the exact Categories key, so clothes fields are found only through the
            // shared hint name, never through an individual clothes config name.
            result[config] = fields;
        }
        return result;
    }

    /// <summary>Имя, под которым файл описан в подсказках: у файлов одежды — одно общее.</summary>
    public static string Canonical(string configName)
        => ClothesTextures.IsConfig(configName) ? ClothesTextures.HintConfig : configName;

    /// <summary>Поля среднего слоя: вместо них в панели склейка, которую она сама из них составит.</summary>
    public static bool IsHidden(string configName, string fieldName)
        => ClothesTextures.IsConfig(configName) && ClothesTextures.IsPanelField(fieldName);

    /// <summary>Порядок поля в группе. Неизвестное — в конец.</summary>
    public static int Order(string configName, string fieldName)
    {
        // Canonical first, so any clothes config resolves to the shared ClothesTextures.HintConfig
        // entry; a config with no entry at all sorts every field last with int.MaxValue.
        if (!Categories.TryGetValue(Canonical(configName), out var groups))
            return int.MaxValue;
        // n runs across group boundaries, giving one position for the whole config: for Weapons
        // the ten names of group 1 take 0–9, so minDamage, first in group 2, gets 10 and maxDamage
        // gets 11.
        var n = 0;
        foreach (var (_, names) in groups)
            foreach (var name in names)
            {
                // Exact, case-sensitive match; this is why Items lists both abilitiesSettings and
                // AbilitiesSettings, each getting its own position.
                if (name == fieldName) return n;
                n++;
            }
        // A field missing from every group of a known config also gets int.MaxValue, putting it
        // after all listed fields; how several such fields order among themselves is left to the
        // caller's sort.
        return int.MaxValue;
    }

    /// <summary>Группа поля. Подкатегория следует из его вида, если поля нет в списке.</summary>
    public static string Category(string configName, FieldSchema field, bool topLevel)
    {
        // Reassigning the parameter makes both the lookup below and the ContainsKey check in the
        // fallback see the shared clothes name.
        configName = Canonical(configName);
        // Only top-level fields use the curated groups; a nested field whose name happens to be
        // listed, such as a title inside a nested object, still falls through to the choice by
        // kind.
        if (topLevel && categoryLookup.TryGetValue(configName, out var lookup) && lookup.TryGetValue(field.Name, out var group))
            return group;
        // Fallback by field kind: objects go to nested blocks, lists and raw JSON to lists, and
        // any other kind goes to "9. Прочее" when it is a top-level field of a config listed in
        // Categories, otherwise to "1. Основное". Example: an unlisted number field at the top of
        // Weapons lands in "9. Прочее", while the same field in a config with no Categories entry,
        // or nested anywhere, lands in "1. Основное".
        return field.Kind switch
        {
            FieldKind.Object => Loc.T("8. Вложенные блоки"),
            FieldKind.StringList or FieldKind.ObjectList or FieldKind.Json => Loc.T("7. Списки"),
            _ => topLevel && categoryLookup.ContainsKey(configName) ? Loc.T("9. Прочее") : Loc.T("1. Основное"),
        };
    }

    /// <summary>Заготовка новой записи. <c>null</c> — заготовки нет.</summary>
    public static string? NewEntryTemplate(string configName) => configName switch
    {
        Abilities => """{"title":"","description":"","icon":"","abilityType":"None","abilityTargetType":"Self","showInPanel":true,"panelViewType":"Simple","actionPointPrice":1,"triggerOverwatch":false}""",
        SpawnPacks => """{"MaxSpawnCount":1,"TeamToSpawnInto":"Enemy","ForceSpawnTemplateNames":[],"NightmareMissionDifficultyTemplateNames":[],"EnemiesAmountNormal":[],"EnemiesAmountHard":[]}""",
        SpawnPower => """{"SpawnType":"","PowerMin":0,"PowerMax":9,"FactionName":"Daamat","AreaSpawnPacks":[]}""",
        _ => null,
    };

    /// <summary>
    /// Static field initializers run in textual order, so this line, placed after Categories, lets
    /// BuildLookup read a filled dictionary; moved above Categories, BuildLookup would iterate null
    /// and type initialization would fail. The labels it holds are the ones translated at that
    /// moment.
    /// </summary>
    static readonly Dictionary<string, Dictionary<string, string>> categoryLookup = BuildLookup();

    /// <summary>Значения перечислений по имени поля.</summary>
    public static readonly Dictionary<string, string[]> EnumValues = new()
    {
        ["abilityType"] = "None BaseAttack Attack RPGAttack BaseOverwatch Overwatch TargetLocked StealthOverwatch RPGBaseOverwatch AddBuff AddStatusEffectOnStay Reload ReloadOrder Open Grenade Timebomb SuicideBeltExplosion Healing FirstAid GetupAndFight CreateDrone TargetActive TargetMy ExplosionLast ArmoryAround AddActionPoint BodyTransferUp BodyTransferDown HailOfBullets DoubleTap CanonShot AOEAttack AOEApplyStatusEffects AOEStatusEffectsZoneAbility MeleeKnife Cutthroat TogetherAbility ProvenStimulantsAbility NowOrNever TacticalLessons EntityGrenade AddStatusEffect AddStatusEffectForNextShot FireFire WillNotHide QuickStart TsarBomb Taser FieldSurgeon MindbendingGrenade Pyromania ChangeOfPosition Aura AuraDieHard AuraFreeCivilian MapObjectiveGeneric EvacuateSelf EvacuateWithBody EvacuateAll HotBlood Manoeuvre ExtinguishingAbility ExtinguishingSelf ArmorRecovery Regeneration Roll Provoke ManicGaze DynamicCamouflage Scan ThermalImager Demining Tie Discharge FatalDischarge Kamikaze UnderSelfGrenade GiveGrenade UnderSelfSmokeDrone GetUp PickLoot ReconMaster StatusEffectModifier PierceTank DestroyMine".Split(' '),
        ["abilityTargetType"] = "Self Sparta Enemy Allies Ballistic AOE AreaAroundTarget Car Mine".Split(' '),
        ["panelViewType"] = "Hidden Simple Attack Targets CustomAttack".Split(' '),
        ["weaponClass"] = "None Melee Pistol AutomaticRifle Shotgun SniperRifle MachineGun GrenadeLauncher Taser ClimbingHook RocketLauncher DualSubmachine".Split(' '),
        ["abilityWeaponClass"] = "None Melee Pistol AutomaticRifle Shotgun SniperRifle MachineGun GrenadeLauncher Taser ClimbingHook RocketLauncher DualSubmachine".Split(' '),
        ["tier"] = "Tier1 Tier2 Tier3".Split(' '),
        ["equipmentTier"] = "None Tier1 Tier2 Tier3".Split(' '),
        ["itemType"] = "None Medkit Grenade Armor Trophy Consumable Technique".Split(' '),
        ["inventorySlot"] = "MainWeapon Armor EquipmentSlot SpecialSlot".Split(' '),
        ["damageResistType"] = "None Kinetic Impact Fire Electric Explosion".Split(' '),
        ["weaponRange"] = "CloseRange DefaultRange SniperRange MachinegunRange TurretRange".Split(' '),
        ["genderType"] = "Male Female".Split(' '),
        ["gender"] = "Male Female".Split(' '),
        ["itemCategory"] = "HeadSkin Hair HairUnderHat Hat HeadBottom Mask HeadMisc UpperBody LowerBody BodyMisc Armor ArmorMisc ArmorExoskeleton ClothesPatches ArmorPatches".Split(' '),
        ["movementType"] = "Humanoid Fly".Split(' '),
        ["MovementType"] = "Humanoid Fly".Split(' '),
        ["TeamToSpawnInto"] = "None Sparta Enemy Allies Civilian".Split(' '),
        ["FactionName"] = "Daamat Shield TsaiShen Front G9 Armada Orphans Wolves Daamat_x_G9 Unknown".Split(' '),
        ["type"] = "None Stun Disorientation Suppression Bleeding Burning Smoke TearGas PoisonGas".Split(' '),
        ["completeType"] = "Duration Custom".Split(' '),
        ["stackType"] = "DoNotStack MaxDuration StackDuration KeepBoth ReApplyBuffsIncremental MaxValue StackValue ReApply".Split(' '),
        ["ShapeType"] = "Cone Sphere Rect Cylinder".Split(' '),
    };

    /// <summary>Поля, число в которых не может быть отрицательным.</summary>
    public static readonly Dictionary<string, string[]> NonNegative = new()
    {
        [Weapons] = new[] { "charges", "range", "idealRange", "minDamage", "damageForArmor", "damageForStruct", "shootSpeed", "bulkiness", "criticalDamageMod", "ragdollImpulseForce", "price", "sellPrice" },
        [Items] = new[] { "charges", "price", "sellPrice" },
        [Templates] = new[] { "pricePerMonth", "price", "sellPrice", "minSpreadDist", "spreadMultiplier" },
        [SpawnPacks] = new[] { "MaxSpawnCount" },
        [SpawnPower] = new[] { "PowerMin" },
    };

    // Пары числовых полей: (меньшее, большее).
    public static readonly Dictionary<string, (string Low, string High)[]> Ordered = new()
    {
        [Weapons] = new[] { ("minDamage", "maxDamage"), ("idealRange", "range"), ("sellPrice", "price") },
        [Items] = new[] { ("sellPrice", "price") },
        [SpawnPower] = new[] { ("PowerMin", "PowerMax") },
    };

    // Поля, которые должны быть заполнены.
    public static readonly Dictionary<string, string[]> Required = new()
    {
        [Weapons] = new[] { "animatorId", "modelKey", "itemName", "itemIcon" },
        [Items] = new[] { "itemName", "itemIcon" },
        [SpawnPower] = new[] { "SpawnType" },
    };
}
