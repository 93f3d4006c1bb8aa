/*
 * Defines two internal data holders for renderer and skill settings and registers the character's
 * display strings through R2API's LanguageAPI under the SETT_ prefix. SkillDefInfo only carries
 * values and builds nothing itself.
 */
using R2API;
using SettMod.Modules;
using EntityStates;
using UnityEngine;

internal class CustomRendererInfo
{
    internal string childName;
    internal Material material;
    internal bool ignoreOverlays;
}

internal class SkillDefInfo
{
    public string skillName;
    public string skillNameToken;
    public string skillDescriptionToken;
    public Sprite skillIcon;
    public SerializableEntityStateType activationState;

    public InterruptPriority interruptPriority;

    /// <summary>
    /// These field defaults apply with the parameterless constructor; the other constructor
    /// overrides some of them.
    /// </summary>
    public int baseMaxStock = 1;

    public float baseRechargeInterval;

    public int rechargeStock = 1;

    public int requiredStock = 1;

    public int stockToConsume = 1;

    public bool resetCooldownTimerOnUse;

    public bool mustKeyPress;

    public string[] keywordTokens = new string[0];

    public bool isCombatSkill = true;

    public bool cancelSprintingOnActivation = true;

    public bool fullRestockOnAssign = true;

    public bool beginSkillCooldownOnSkillEnd;

    public bool canceledFromSprinting;

    public bool forceSprintDuringState;

    public string activationStateMachineName;

    public SkillDefInfo()
    {
    }

    /// <summary>
    /// Uses the name token as skillName too. requiredStock and stockToConsume drop from their field
    /// default of 1 to 0, so activation needs and spends no stock. agile true keeps sprinting on
    /// activation and sets keywordTokens to KEYWORD_AGILE; false leaves the empty array.
    /// </summary>
    public SkillDefInfo(string skillNameToken, string skillDescriptionToken, Sprite skillIcon, SerializableEntityStateType activationState, string activationStateMachineName = "Weapon", bool agile = false)
    {
        skillName = skillNameToken;
        this.skillNameToken = skillNameToken;
        this.skillDescriptionToken = skillDescriptionToken;
        this.skillIcon = skillIcon;
        this.activationState = activationState;
        this.activationStateMachineName = activationStateMachineName;
        interruptPriority = InterruptPriority.Any;
        isCombatSkill = true;
        baseRechargeInterval = 0f;

        requiredStock = 0;
        stockToConsume = 0;
        cancelSprintingOnActivation = !agile;
        if (agile) keywordTokens = new string[] { "KEYWORD_AGILE" };
    }
}

internal static class SettTokens
{
    /// <summary>
    /// Prepended to every key below, e.g. prefix + "NAME" gives SETT_NAME.
    /// </summary>
    internal const string prefix = "SETT_";

    internal static void AddTokens()
    {
        LanguageAPI.Add(prefix + "NAME", "Sett");
        LanguageAPI.Add(prefix + "DESCRIPTION", "Sett stores the damage he takes as Grit and turns it into his punches.");
        LanguageAPI.Add(prefix + "DEFAULT_SKIN_NAME", "Default");
        LanguageAPI.Add(prefix + "SECONDARY_HAYMAKER_NAME", "Haymaker");
        // The <style> tags are rich text markup kept in the string for the game's text renderer to
        // format.
        LanguageAPI.Add(prefix + "SECONDARY_HAYMAKER_DESCRIPTION", "Hold to gather power in your fist and let go to throw it. Spends all <style=cIsUtility>Grit</style>; with full Grit the punch burns brighter.");
        LanguageAPI.Add(prefix + "SPECIAL_SHOWSTOPPER_NAME", "Show Stopper");
        LanguageAPI.Add(prefix + "SPECIAL_SHOWSTOPPER_DESCRIPTION", "Grab the nearest enemy and leap forward with it.");
    }
}
