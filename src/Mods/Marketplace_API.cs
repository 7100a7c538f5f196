using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using UnityEngine;

namespace JaldaRel.Mods
{
    /// <summary>
    /// Reflection bridge to the Marketplace mod's API. Each Register* hands its arguments to the
    /// static method of the same name on <see cref="ApiTypeName"/>; without Marketplace it does
    /// nothing.
    /// </summary>
    internal static class Marketplace_API
    {
        // The type that Marketplace's assembly exposes its static Register* methods on. Marketplace
        // cannot be had here, so this is the one name the bridge looks for.
        private const string ApiTypeName = "Marketplace.API";

        private static Type s_apiType;

        internal static bool IsInstalled() => FindApiType() != null;

        internal static void RegisterGroupHandler(Func<List<long>> getMembers) =>
            Forward(nameof(RegisterGroupHandler), getMembers);

        internal static void RegisterGroupChatCommand(string prefix) =>
            Forward(nameof(RegisterGroupChatCommand), prefix);

        internal static void RegisterGuildHandler(string chatPrefix, Func<string> getGuildName, Action<Action> subscribeGuildChanged) =>
            Forward(nameof(RegisterGuildHandler), chatPrefix, getGuildName, subscribeGuildChanged);

        internal static void RegisterDialogueCondition(string name, Func<string[], (bool passed, string reason)> check) =>
            Forward(nameof(RegisterDialogueCondition), name, check);

        internal static void RegisterDialogueCommand(string name, Action<string[]> run) =>
            Forward(nameof(RegisterDialogueCommand), name, run);

        // icon: null leaves Marketplace's own reward icon.
        internal static void RegisterQuestReward(string id, string displayName, Action<string[]> give, Sprite icon, Func<string[], string> describe) =>
            Forward(nameof(RegisterQuestReward), id, displayName, give, icon, describe);

        private static Type FindApiType()
        {
            if (s_apiType != null) return s_apiType;
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type type = assembly.GetType(ApiTypeName, false);
                if (type != null) return s_apiType = type;
            }
            return null;
        }

        /// <summary>
        /// Calls the public static method <paramref name="method"/> whose parameters take these
        /// arguments (a null fits any reference type). Nothing happens when Marketplace is absent.
        /// </summary>
        private static void Forward(string method, params object[] args)
        {
            Type type = FindApiType();
            if (type == null) return;
            MethodInfo target = type.GetMethods(BindingFlags.Public | BindingFlags.Static)
                .FirstOrDefault(m => m.Name == method && Fits(m.GetParameters(), args));
            if (target == null)
            {
                Plugin.Log.LogWarning($"[Marketplace] 인자 {args.Length}개가 맞는 {ApiTypeName}.{method}을(를) 찾지 못함");
                return;
            }
            try
            {
                target.Invoke(null, args);
            }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                // The caller sees Marketplace's own exception, not the reflection wrapper.
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            }
        }

        private static bool Fits(ParameterInfo[] parameters, object[] args)
        {
            if (parameters.Length != args.Length) return false;
            for (int i = 0; i < args.Length; i++)
            {
                Type p = parameters[i].ParameterType;
                if (args[i] == null ? p.IsValueType : !p.IsInstanceOfType(args[i])) return false;
            }
            return true;
        }
    }
}
