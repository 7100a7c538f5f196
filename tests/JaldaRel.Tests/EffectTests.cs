/*
 * Checks the plug-in's effect and sound paths inside the shared booted host. Effects are counted
 * by their root clone objects and by the RPCs recorded in GameHost.SentRpcs. A skill-audio RPC is
 * delivered and its mixer group and volume scaling are checked. SentRpcs is cleared before each
 * measured step so earlier traffic does not count.
 */
using System.Linq;
using JaldaRel.VFX;
using UnityEngine;
using Xunit;

namespace JaldaRel.Tests;

[Collection("host")]
public class EffectTests
{
    private readonly HostFixture _host;

    public EffectTests(HostFixture host)
    {
        _host = host;
    }

    /// <summary>
    /// Matches the exact root object name, so callers pass the "(Clone)" suffix Unity adds to
    /// instantiated copies.
    /// </summary>
    private static int Count(string name) => EngineHost.RootObjects.Count(o => o.name == name);

    [Fact]
    public void MultiplayerEffectPlaysHereSendsOnceAndReceiversDoNotResend()
    {
        SimpleVFX.Initialize();
        int before = Count("vfx_sledge_hit(Clone)");
        GameHost.SentRpcs.Clear();
        VFXManager.PlayVFXMultiplayer("vfx_sledge_hit", "", new Vector3(1f, 0f, 1f), default, 1f, 1f);
        Assert.Equal(before + 1, Count("vfx_sledge_hit(Clone)"));
        var sent = GameHost.SentRpcs.Where(r => r.method == "JaldaRel_VFXManager_Play").ToList();
        Assert.Single(sent);

        GameHost.SentRpcs.Clear();
        // Replaying the captured args as if peer 5 sent them gives a second copy here, and nothing
        // is sent back, so a received effect is never rebroadcast.
        GameHost.DeliverRpc(5, "JaldaRel_VFXManager_Play", sent[0].args);
        Assert.Equal(before + 2, Count("vfx_sledge_hit(Clone)"));
        Assert.Empty(GameHost.SentRpcs);

        // Two seconds of host time later both copies are gone and the count is back to its value
        // before the test.
        _host.Session.Run("wait 2");
        Assert.Equal(before, Count("vfx_sledge_hit(Clone)"));
    }

    [Fact]
    public void SkillSoundsGoToTheGamesSfxMixerScaledBySfxMaster()
    {
        Vector3 at = Player.m_localPlayer.transform.position + new Vector3(2f, 0f, 0f);
        AudioSource Play()
        {
            GameHost.DeliverRpc(5, "CST_PaladinJudgmentAudio", 0, at, Vector3.zero);
            return EngineHost.RootObjects.Last(o => o.name == "PaladinJudgmentSfx_paladin_judgment_summon").GetComponent<AudioSource>();
        }
        AudioSource full = Play();
        JaldaRel.SkillTree.SkillTreeConfig.SfxMaster.Value = 0.5f;
        try
        {
            AudioSource half = Play();
            // The second sound is built after SfxMaster drops to 0.5, so its volume must be half
            // the first one's. The finally restores 1 so later tests hear full volume.
            Assert.Equal(full.volume * 0.5f, half.volume, 3);
            Assert.Equal("SFX", half.outputAudioMixerGroup.name);
        }
        finally
        {
            JaldaRel.SkillTree.SkillTreeConfig.SfxMaster.Value = 1f;
        }
    }
}
