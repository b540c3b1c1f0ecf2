// The host's part, played with the stand-ins of stubs/: the loader starts the plug-in, the game
// plays one short life of the local player's body, then quits.
using HoodwinkVoice;
using RoR2;
using UnityEngine;

WindowsStandIn.ReportWin32NT();
Say("starts with its console settings: volume_master 100, volume_sfx 100, audio_focused_only 0");
new GameObject().AddComponent<RoR2.Console>();
new RoR2.ConVar.BaseConVar("volume_master", "100");
new RoR2.ConVar.BaseConVar("volume_sfx", "100");
new RoR2.ConVar.BaseConVar("audio_focused_only", "0");
Say("loader creates the plug-in");
GameObject plugin = new GameObject();
plugin.AddComponent<VoicePlugin>();
CharacterMaster master = new GameObject().AddComponent<CharacterMaster>();
Say("the player's body spawns");
CharacterBody body = Spawn(master);
Say("the body walks for a second");
body.characterMotor.isGrounded = true;
body.characterMotor.velocity = new Vector3(7f, 0f, 0f);
body.inputBank.moveVector = new Vector3(1f, 0f, 0f);
FrameDriver.Run(1f);
body.characterMotor.velocity = Vector3.zero;
body.inputBank.moveVector = Vector3.zero;
Say("the body levels up");
body.level = 2f;
FrameDriver.Run(.5f);
Say("the body uses its primary skill");
body.ActivateSkill(body.skillLocator.primary);
FrameDriver.Run(.5f);
Say("the body uses its utility skill");
body.ActivateSkill(body.skillLocator.utility);
FrameDriver.Run(.5f);
Say("the body uses its special skill");
body.ActivateSkill(body.skillLocator.special);
FrameDriver.Run(.5f);
Say("the body dies");
body.healthComponent.Kill();
FrameDriver.Run(.5f);
Object.Destroy(body.gameObject);
Say("a new body spawns for the same master");
Spawn(master);
Say("quits");
Object.Destroy(plugin);

// A body under this player's control, with health, motor, input bank and three skills; it lives
// half a second, long enough for its spawn line to be heard.
static CharacterBody Spawn(CharacterMaster master) {
    GameObject gameObject = new GameObject();
    CharacterBody body = gameObject.AddComponent<CharacterBody>();
    body.master = master; body.isPlayerControlled = body.hasEffectiveAuthority = true;
    gameObject.AddComponent<HealthComponent>(); gameObject.AddComponent<CharacterMotor>(); gameObject.AddComponent<InputBankTest>();
    SkillLocator skills = gameObject.AddComponent<SkillLocator>();
    skills.primary = gameObject.AddComponent<GenericSkill>(); skills.utility = gameObject.AddComponent<GenericSkill>(); skills.special = gameObject.AddComponent<GenericSkill>();
    FrameDriver.Run(.5f);
    return body;
}

static void Say(string line) { System.Console.WriteLine("[game] " + line); }
