using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace JaldaRel.Host;

// `scene`: the active objects with their components' key values, the texts on screen and the sounds playing.
public static class ScenePrinter
{
    public static void Print(TextWriter w)
    {
        var texts = new List<string>();
        var sounds = new List<string>();
        w.WriteLine($"-- scene at t={Time.time.ToString("0.00", CultureInfo.InvariantCulture)}s");
        foreach (var root in EngineHost.RootObjects.Where(r => r.activeSelf))
            PrintObject(w, root.transform, 0, texts, sounds);
        w.WriteLine("-- texts on screen");
        foreach (var t in texts) w.WriteLine("  " + t);
        foreach (var m in MessageHud.instance != null ? MessageHud.instance.m_shownMessages : new List<MessageHud.ShownMessage>())
            w.WriteLine($"  [hud:{m.type}] {m.text}");
        w.WriteLine("-- sounds playing");
        foreach (var s in sounds) w.WriteLine("  " + s);
    }

    private static void PrintObject(TextWriter w, Transform t, int depth, List<string> texts, List<string> sounds)
    {
        var pos = t.position;
        var parts = t.GetComponentsInChildren<Component>(true).Where(c => c != null && c.gameObject == t.gameObject && !(c is Transform)).Select(c => Describe(c, texts, sounds));
        w.WriteLine($"{new string(' ', depth * 2)}{t.name} ({V(pos)}) [{string.Join("; ", parts)}]");
        foreach (Transform child in t)
        {
            if (child.gameObject.activeSelf) PrintObject(w, child, depth + 1, texts, sounds);
        }
    }

    private static string Describe(Component c, List<string> texts, List<string> sounds)
    {
        var name = c.GetType().Name;
        switch (c)
        {
            case Character ch:
                return $"{name} hp={N(ch.GetHealth())}/{N(ch.GetMaxHealth())}{(ch.IsDead() ? " dead" : "")}";
            case AudioSource a:
                if (a.isPlaying) sounds.Add($"{(a.clip != null ? a.clip.name : "?")} on {c.gameObject.name} vol={N(a.volume)}");
                return $"{name} clip={(a.clip != null ? a.clip.name : "-")}{(a.isPlaying ? " playing" : "")}";
            case ParticleSystem p:
                return $"{name}{(p.isPlaying ? " playing" : "")} color={p.main.startColor.color}";
            case LineRenderer l:
                return $"{name} points={l.positionCount} width={N(l.startWidth)} color={l.startColor}";
            case TrailRenderer tr:
                return $"{name} time={N(tr.time)} width={N(tr.startWidth)}";
            case Text tx:
                if (tx.isActiveAndEnabled && !string.IsNullOrEmpty(tx.text)) texts.Add(tx.text);
                return $"{name} \"{tx.text}\"";
            case TMP_Text tm:
                if (tm.isActiveAndEnabled && !string.IsNullOrEmpty(tm.text)) texts.Add(tm.text);
                return $"{name} \"{tm.text}\"";
            case InventoryGui inv:
                return name + (InventoryGui.IsVisible() ? " visible" : " hidden");
            case Image im:
                return $"{name} color={im.color} fill={N(im.fillAmount)}";
            case Behaviour b when !b.enabled:
                return name + " off";
            default:
                return name;
        }
    }

    private static string N(float f) => f.ToString("0.##", CultureInfo.InvariantCulture);

    private static string V(Vector3 v) => $"{N(v.x)}, {N(v.y)}, {N(v.z)}";
}
