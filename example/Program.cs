// The example host. It plays BepInEx, loading the plugin with its config folder, and the game: a
// ground, Sett spawned from the content the plugin added, a HUD with its health bar, and frames of
// 1/60 s, driven by commands read one a line from standard input.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using R2API;
using RoR2;
using RoR2.UI;
using SettMod;
using SettMod.SkillStates;
using SettMod.UI;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using Object = UnityEngine.Object;

/// <summary>
/// Every GameObject the host makes goes through Track, so Dispose can destroy it. The constructor's
/// order matters: config path, then plugins, then world, Sett, HUD, and one frame.
/// </summary>
public class Host : IDisposable
{
    /// <summary>
    /// One simulated frame; 60 calls to PlayerLoop.RunFrame with it make one second of game time,
    /// so "frames 90" advances 1.5 s.
    /// </summary>
    public const float FrameTime = 1f / 60f;
    /// <summary>
    /// Every tracked object, in creation order; Dispose destroys them, and SpawnEnemy uses the
    /// count to name a new enemy.
    /// </summary>
    readonly List<GameObject> objects = new List<GameObject>();
    public readonly GameObject sett;
    public readonly HUD hud;

    /// <summary>
    /// ConfigPath is set before any plugin component is added, because adding one runs its Awake,
    /// which binds the plugin's config.
    /// </summary>
    public Host(string configPath, bool spriteNumbers = true)
    {
        Paths.ConfigPath = configPath;
        // Each type in the plugin assembly with a BepInPlugin attribute gets its own GameObject
        // named by its GUID. Adding the component creates the survivor, which the survivor lookup
        // below depends on.
        foreach (Type type in typeof(SettPlugin).Assembly.GetTypes().Where(t => t.GetCustomAttribute<BepInPlugin>() != null))
            Track(new GameObject(type.GetCustomAttribute<BepInPlugin>().GUID)).AddComponent(type);

        // Placed at y = -0.5 with height 1, the box's top face lies at y = 0 and spans x and z
        // from -50 to 50; the spawned enemies stand on it.
        GameObject ground = Track(new GameObject("Ground", typeof(BoxCollider)));
        ground.layer = LayerIndex.world.intVal;
        ground.transform.position = new Vector3(0f, -0.5f, 0f);
        ground.GetComponent<BoxCollider>().size = new Vector3(100f, 1f, 100f);

        // Takes the last survivor def added, which is the one CreateSurvivor registers, and
        // instantiates its body prefab.
        sett = Track(Object.Instantiate(ContentAddition.survivorDefs.Last().bodyPrefab));
        sett.GetComponent<TeamComponent>().teamIndex = TeamIndex.Player;
        // The health bar is assigned before targetBodyObject, since the plugin's target handler
        // searches hud.healthBar for the grit gauge and does nothing without a bar.
        hud = Track(new GameObject("HUD", typeof(RectTransform), typeof(HUD))).GetComponent<HUD>();
        hud.healthBar = BuildHealthBar(hud.transform, spriteNumbers);
        hud.targetBodyObject = sett;
        // One frame runs so the new objects have had a frame before the first command.
        PlayerLoop.RunFrame(FrameTime);
    }

    /// <summary>
    /// Looked up through ModelLocator on each use rather than cached.
    /// </summary>
    public Transform model => sett.GetComponent<ModelLocator>().modelTransform;

    /// <summary>
    /// Returns its argument so creation and tracking fit in one expression.
    /// </summary>
    GameObject Track(GameObject gameObject)
    {
        objects.Add(gameObject);
        return gameObject;
    }

    /// <summary>
    /// A RectTransform is always the first component, and SetParent keeps local values
    /// (worldPositionStays false), so children sit relative to their UI parent.
    /// </summary>
    static GameObject Child(Transform parent, string name, params Type[] components)
    {
        GameObject child = new GameObject(name, components.Prepend(typeof(RectTransform)).ToArray());
        child.transform.SetParent(parent, false);
        return child;
    }

    /// <summary>The health bar as the game's HUD has it, with its state overlays and number rollers.</summary>
    static HealthBar BuildHealthBar(Transform parent, bool spriteNumbers)
    {
        HealthBar bar = Child(parent, "HealthBar", typeof(HealthBar)).GetComponent<HealthBar>();
        bar.barContainer = (RectTransform)Child(bar.transform, "BarContainer").transform;
        bar.barContainer.sizeDelta = new Vector2(240f, 24f);
        Child(bar.barContainer, "Background", typeof(Image));
        Child(bar.barContainer, "HealthFill", typeof(Image));
        bar.currentHealthText = Child(bar.transform, "CurrentHealth", typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
        Child(bar.transform, "Slash", typeof(TextMeshProUGUI));
        bar.fullHealthText = Child(bar.transform, "FullHealth", typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
        // The HealthNumbers child with a SpriteAsNumberManager exists only when spriteNumbers is
        // true.
        if (spriteNumbers) Child(bar.transform, "HealthNumbers", typeof(SpriteAsNumberManager));
        Child(bar.transform, "SharedSufferingRoot");
        // These three fields are non-public, so they are set by reflection. A field typed Image
        // gets the Image component; any other field gets the child's transform, which is a
        // RectTransform because Child adds one.
        foreach (string overlay in new[] { "criticallyHurtImage", "deadImage", "eliteBackdropRectTransform" })
        {
            FieldInfo field = typeof(HealthBar).GetField(overlay, BindingFlags.Instance | BindingFlags.NonPublic);
            GameObject image = Child(bar.transform, overlay, typeof(Image));
            field.SetValue(bar, field.FieldType == typeof(Image) ? image.GetComponent<Image>() : image.transform);
        }
        bar.style = ScriptableObject.CreateInstance<HealthBarStyle>();
        // Texture2D.whiteTexture is 4 by 4, so the rect covers the whole texture, with the pivot
        // at its centre.
        bar.style.trailingOverHealthBarStyle.sprite = Sprite.Create(Texture2D.whiteTexture, new Rect(0f, 0f, 4f, 4f), new Vector2(0.5f, 0.5f));
        return bar;
    }

    public void Frames(int count)
    {
        // A count of zero or less runs no frame.
        for (int i = 0; i < count; i++) PlayerLoop.RunFrame(FrameTime);
    }

    public GameObject SpawnEnemy(float x, float z)
    {
        // The name uses the count before Track adds the enemy: with 4 tracked objects the enemy is
        // "Enemy4".
        GameObject enemy = Track(new GameObject("Enemy" + objects.Count, typeof(TeamComponent), typeof(HealthComponent), typeof(NetworkIdentity), typeof(CharacterBody)));
        enemy.GetComponent<TeamComponent>().teamIndex = TeamIndex.Monster;
        enemy.transform.position = new Vector3(x, 0f, z);
        return enemy;
    }

    /// <summary>Runs one command and gives what it prints; a bad command throws an ArgumentException or FormatException.</summary>
    public string Run(string line)
    {
        // Empty entries are dropped, so repeated spaces are ignored. A blank line gives "", which
        // Main does not print.
        string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return "";
        // A missing word throws: "move 1" gives "move needs 2 argument(s)".
        string Word(int i) => i < words.Length ? words[i] : throw new ArgumentException(words[0] + " needs " + i + " argument(s)");
        // Parsed with the invariant culture, so "0.5" reads the same in every locale. Text that is
        // not a number throws FormatException, which Main reports.
        float Number(int i) => float.Parse(Word(i), CultureInfo.InvariantCulture);
        // "on" gives true and "off" gives false; any other word throws.
        bool OnOff(int i) => Word(i) == "on" || (Word(i) == "off" ? false : throw new ArgumentException("on or off, not " + Word(i)));
        InputBankTest input = sett.GetComponent<InputBankTest>();
        switch (words[0])
        {
            case "skin":
                ModelSkinController skins = model.GetComponent<ModelSkinController>();
                // Non-numeric text throws FormatException. An index outside the skins array is
                // rejected before ApplySkin.
                int skin = int.Parse(Word(1));
                if (skin < 0 || skin >= skins.skins.Length) throw new ArgumentException("skins are 0 to " + (skins.skins.Length - 1));
                skins.ApplySkin(skin);
                // Lists the names of the skinned renderers on active objects under the model,
                // since GetComponentsInChildren skips inactive ones by default. This shows which
                // parts the chosen skin leaves visible.
                return "skin " + skin + " (" + Language.GetString(skins.skins[skin].nameToken) + "): " + string.Join(", ", model.GetComponentsInChildren<SkinnedMeshRenderer>().Select(r => r.name));
            case "key":
                // Enum.Parse is case-sensitive here, and an unknown key name throws
                // ArgumentException.
                Input.PressKey(Enum.Parse<KeyCode>(Word(1)));
                return "";
            case "hold":
            case "release":
                // "hold 2" finds the public field skill2. A number with no such field, such as 5,
                // gives null and throws.
                FieldInfo button = typeof(InputBankTest).GetField("skill" + Word(1)) ?? throw new ArgumentException("skill buttons are 1 to 4");
                // A whole new ButtonState replaces the old one, with down true for hold and false
                // for release.
                button.SetValue(input, new InputBankTest.ButtonState { down = words[0] == "hold" });
                return "";
            case "move":
                input.moveVector = new Vector3(Number(1), 0f, Number(2));
                return "";
            case "jump":
                input.jump.down = OnOff(1);
                return "";
            case "ground":
                sett.GetComponent<CharacterMotor>().isGrounded = OnOff(1);
                return "";
            case "focus":
                LocalUserManager.readOnlyLocalUsersList[0].isUIFocused = OnOff(1);
                return "";
            case "damage":
                sett.GetComponent<HealthComponent>().TakeDamage(new DamageInfo { damage = Number(1) });
                return "";
            case "enemy":
                return "spawned " + SpawnEnemy(Number(1), Number(2)).name;
            case "frames":
                Frames(int.Parse(Word(1)));
                return "";
            case "show":
                return Show();
            default:
                throw new ArgumentException("unknown command " + words[0]);
        }
    }

    /// <summary>
    /// Reads a non-public instance field by name; Show uses it to read private state of the mod's
    /// UI and effect components.
    /// </summary>
    public static object Field(object target, string name) => target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(target);

    /// <summary>
    /// Prints three fixed lines (states, Sett, grit), one gauge line, then one line for each live
    /// effect or grab component found.
    /// </summary>
    string Show()
    {
        // A machine with no state shows an empty name after "=", because of the null-conditional.
        List<string> lines = new List<string>
        {
            "states: " + string.Join(", ", sett.GetComponents<EntityStateMachine>().Select(m => m.customName + "=" + m.state?.GetType().Name)),
            $"sett: at {sett.transform.position}, animation {model.GetComponent<Animator>().playingState ?? "none"}, camera {sett.GetComponent<CameraTargetParams>().cameraParams.name}",
            $"grit: {sett.GetComponent<SettMod.Modules.GritComponent>().GetCurrentGrit():F1} / {sett.GetComponent<SettMod.Modules.GritComponent>().GetMaxGrit():F1}",
        };
        // Inactive children are searched too, so a gauge that exists but is turned off is reported
        // as hidden rather than missing.
        GritGauge gauge = hud.healthBar.GetComponentInChildren<GritGauge>(true);
        if (!gauge || !gauge.gameObject.activeSelf) lines.Add("gauge: hidden");
        else
        {
            SpriteAsNumberManager numbers = gauge.GetComponentInChildren<SpriteAsNumberManager>(true);
            // Sprite numbers are preferred when the gauge holds a SpriteAsNumberManager; otherwise
            // its private current and max texts are read.
            string shown = numbers ? numbers.currentValue + "/" + numbers.maxValue : ((TextMeshProUGUI)Field(gauge, "currentText")).text + "/" + ((TextMeshProUGUI)Field(gauge, "maxText")).text;
            lines.Add($"gauge: fill {((Image)Field(gauge, "fill")).fillAmount:F2}, trail {((Image)Field(gauge, "trail")).fillAmount:F2}, numbers {shown}");
        }
        // FindObjectsOfType returns only active objects, so an effect that is stopped or inactive
        // prints no line.
        foreach (SettHandEnergy energy in Object.FindObjectsOfType<SettHandEnergy>())
            lines.Add($"hand energy: at {energy.transform.position}, charge {(float)Field(energy, "charge"):F2}, burst {energy.transform.Find("Burst").GetComponent<ParticleSystem>().particleCount} particles");
        foreach (SettGoldAura aura in Object.FindObjectsOfType<SettGoldAura>())
            lines.Add($"gold aura: intensity {(float)Field(aura, "intensity"):F2}, light range {aura.GetComponentInChildren<Light>().range:F1}");
        foreach (SettGroundIndicator indicator in Object.FindObjectsOfType<SettGroundIndicator>())
            lines.Add($"ground indicator: at {indicator.transform.position}, closing {(float)Field(indicator, "closingFraction"):F2}");
        foreach (SettGrabController grab in Object.FindObjectsOfType<SettGrabController>())
            lines.Add($"grabbed: {grab.name} at {grab.transform.position}");
        return string.Join(Environment.NewLine, lines);
    }

    public void Dispose()
    {
        // DestroyImmediate removes the objects at once, without waiting for a frame.
        foreach (GameObject gameObject in objects) Object.DestroyImmediate(gameObject);
    }
}

public static class Program
{
    public static void Main(string[] args)
    {
        // Without an argument, the config folder is BepInEx/config under the working directory.
        Host host = new Host(args.Length > 0 ? args[0] : Path.Combine("BepInEx", "config"));
        string line;
        // Reads commands until standard input ends, when ReadLine returns null.
        while ((line = Console.ReadLine()) != null)
        {
            try
            {
                string output = host.Run(line);
                if (output.Length > 0) Console.WriteLine(output);
            }
            catch (Exception e) when (e is ArgumentException || e is FormatException)
            {
                Console.WriteLine("bad command: " + e.Message);
            }
        }
    }
}
