/*
 * Raises the game's per-customer gift-card and credit-card round limits to int.MaxValue when the
 * plugin loads. Awake looks up the two game types by name, finds the instance void method that
 * takes the computer type, and patches it with PaymentLimitRewrite.Transpiler through Harmony.
 * Awake resets the shared static flag Applied before patching and checks it afterwards, and the
 * transpiler sets it only after rewriting exactly two call sites. A patch that rewrote nothing
 * therefore counts as a failure. OnDestroy removes the patch.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using HarmonyLib;

namespace RepeatPayments
{
    [BepInPlugin(Id, "Repeat Payments", "1.0.0")]
    [BepInProcess("Scam With Your Friends.exe")]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Id also names the Harmony instance, so UnpatchSelf removes only the patches made under
        /// this Id.
        /// </summary>
        public const string Id = "local.swyf.repeatpayments";
        private Harmony harmony;

        private void Awake()
        {
            try
            {
                var victimCall = AccessTools.TypeByName("VictimCall");
                var computer = AccessTools.TypeByName("KolkataOsPlayer");
                if (victimCall == null || computer == null)
                {
                    throw new MissingMemberException("Game payment types were not found.");
                }
                // The lookup matches only an overload with exactly one parameter of the
                // KolkataOsPlayer type.
                var target = AccessTools.DeclaredMethod(victimCall, "ServerConfigureCardScamRounds", new[] { computer });
                if (target == null || target.IsStatic || target.ReturnType != typeof(void))
                {
                    throw new MissingMethodException("Expected payment configuration method was not found.");
                }
                // This is reset before patching so a value left from an earlier load cannot make a
                // failed rewrite look successful.
                PaymentLimitRewrite.Applied = false;
                harmony = new Harmony(Id);
                // Harmony runs the transpiler during Patch, so Applied is already final when the
                // next line reads it.
                harmony.Patch(target, transpiler: new HarmonyMethod(typeof(PaymentLimitRewrite), nameof(PaymentLimitRewrite.Transpiler)));
                if (!PaymentLimitRewrite.Applied)
                {
                    throw new InvalidOperationException("The two expected payment-limit patterns were not found. This game build or another mod changed the method.");
                }
                Logger.LogInfo("Repeat Payments active: credit-card and gift-card rounds set to 2147483647 per customer. Host-side effect; original game files are unchanged.");
            }
            catch (Exception e)
            {
                // A throw from the transpiler or the check above lands here, and unpatching leaves
                // the game method as it was.
                if (harmony != null) harmony.UnpatchSelf();
                Logger.LogError("Repeat Payments could not activate. " + e);
            }
        }

        private void OnDestroy()
        {
            if (harmony != null) harmony.UnpatchSelf();
        }
    }

    internal static class PaymentLimitRewrite
    {
        /// <summary>
        /// Only Transpiler writes this flag, and Awake reads it right after patching.
        /// </summary>
        internal static bool Applied;

        public static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var list = new List<CodeInstruction>();
            // The copies let the opcode and operand edits below change new CodeInstruction objects
            // instead of the ones passed in.
            foreach (var instruction in instructions) list.Add(new CodeInstruction(instruction));
            var rewrite = new List<int>();
            var verified = new HashSet<string>(StringComparer.Ordinal);
            // Looks for a five-instruction window: ldstr of the kind, the limit constant, ldarg.0,
            // ldfld sentinelCallState, and callvirt SetMaxCompletions(string, int,
            // SentinelCallState). The bound i + 4 < Count keeps the whole window inside the list.
            for (var i = 0; i + 4 < list.Count; i++)
            {
                if (list[i].opcode != OpCodes.Ldstr) continue;
                var kind = list[i].operand as string;
                if (kind != "gift-card" && kind != "credit-card") continue;
                if (!IsSupportedLimit(list[i + 1])) continue;
                if (list[i + 2].opcode != OpCodes.Ldarg_0) continue;
                if (list[i + 3].opcode != OpCodes.Ldfld) continue;
                var callState = list[i + 3].operand as FieldInfo;
                if (callState == null || callState.Name != "sentinelCallState" || callState.DeclaringType == null || callState.DeclaringType.Name != "VictimCall") continue;
                if (list[i + 4].opcode != OpCodes.Callvirt) continue;
                var method = list[i + 4].operand as MethodInfo;
                if (method == null || method.Name != "SetMaxCompletions" || method.DeclaringType == null || method.DeclaringType.Name != "ConversationScamSession") continue;
                var p = method.GetParameters();
                if (method.ReturnType != typeof(void) || p.Length != 3 || p[0].ParameterType != typeof(string) || p[1].ParameterType != typeof(int) || p[2].ParameterType.Name != "SentinelCallState") continue;
                // Records the index of the limit constant, not the index of the string.
                rewrite.Add(i + 1);
                verified.Add(kind);
            }
            // Both counts must be two. For example, two gift-card hits give rewrite.Count 2 but
            // verified.Count 1 and fail, and three hits also fail.
            if (rewrite.Count != 2 || verified.Count != 2)
            {
                throw new InvalidOperationException("Repeat Payments: unsupported payment-limit IL; expected exactly one gift-card and one credit-card configuration call.");
            }
            foreach (var index in rewrite)
            {
                // The full ldc.i4 form replaces the short encodings, so both ldc.i4.1 and ldc.i4.s
                // 1 become a load of 2147483647.
                list[index].opcode = OpCodes.Ldc_I4;
                list[index].operand = int.MaxValue;
            }
            Applied = true;
            return list;
        }

        /// <summary>
        /// Accepts each encoding of the constant 1, and also ldc.i4 int.MaxValue, so IL that
        /// already holds the raised value still matches.
        /// </summary>
        private static bool IsSupportedLimit(CodeInstruction instruction)
        {
            if (instruction.opcode == OpCodes.Ldc_I4_1) return true;
            // ldc.i4.s carries an sbyte operand, so Convert is used here instead of a direct cast
            // to int.
            if (instruction.opcode == OpCodes.Ldc_I4_S) return Convert.ToInt32(instruction.operand) == 1;
            if (instruction.opcode == OpCodes.Ldc_I4)
            {
                var value = Convert.ToInt32(instruction.operand);
                return value == 1 || value == int.MaxValue;
            }
            return false;
        }
    }
}
