using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using Xunit;

namespace RepeatPayments
{
    // Harmony's patches are process-wide, so every test that patches stays in this one class.
    public class PluginTests
    {
        /// <summary>
        /// Plugin patches this method, GiftCardLimitTwo patches it, and Rewrite reads its unpatched
        /// IL.
        /// </summary>
        private static readonly MethodInfo Target = AccessTools.Method(typeof(VictimCall), nameof(VictimCall.ServerConfigureCardScamRounds));

        [Fact]
        public void AwakeRaisesBothCardLimits()
        {
            var plugin = new Plugin();
            Send(plugin, "Awake");
            // The finally block runs OnDestroy even when the assertion fails, so the process-wide
            // patch cannot reach later tests.
            try
            {
                Assert.Equal(new[] { int.MaxValue, int.MaxValue }, Configure());
            }
            finally
            {
                Send(plugin, "OnDestroy");
            }
        }

        [Fact]
        public void OnDestroyRestoresGameLimits()
        {
            var plugin = new Plugin();
            Send(plugin, "Awake");
            Send(plugin, "OnDestroy");
            // With the patch removed, the stub's own constants, 1 and 1, come back.
            Assert.Equal(new[] { 1, 1 }, Configure());
        }

        [Theory]
        [InlineData("Ldc_I4_S", 1)]
        [InlineData("Ldc_I4", 1)]
        [InlineData("Ldc_I4", int.MaxValue)]
        public void TranspilerRewritesEachSupportedLimitForm(string limitOpCode, int limit)
        {
            var code = Rewrite("credit-card", limitOpCode, limit);
            // Two loads are expected: the gift-card's Ldc_I4_1 and the replaced credit-card load,
            // both rewritten to int.MaxValue.
            Assert.Equal(2, code.Count(i => i.opcode == OpCodes.Ldc_I4 && Equals(i.operand, int.MaxValue)));
            Assert.True(PaymentLimitRewrite.Applied);
        }

        /// <summary>
        /// The cases are gift-card in place of credit-card, a limit of 2, and an unknown kind. Each
        /// must throw and leave Applied false.
        /// </summary>
        [Theory]
        [InlineData("gift-card", "Ldc_I4_1", 1)]
        [InlineData("credit-card", "Ldc_I4", 2)]
        [InlineData("debit-card", "Ldc_I4_1", 1)]
        public void TranspilerRejectsUnexpectedCode(string kind, string limitOpCode, int limit)
        {
            Assert.Throws<InvalidOperationException>(() => Rewrite(kind, limitOpCode, limit));
            Assert.False(PaymentLimitRewrite.Applied);
        }

        [Fact]
        public void AwakeLeavesAnotherModsChangeInPlace()
        {
            var other = new Harmony("test.othermod");
            // The other mod's transpiler makes the gift-card limit 2 before Awake runs. Plugin
            // must then log its error, add no patches and keep the limits at {2, 1}.
            other.Patch(Target, transpiler: new HarmonyMethod(typeof(PluginTests), nameof(GiftCardLimitTwo)));
            var stderr = Console.Error;
            var error = new StringWriter();
            Console.SetError(error);
            try
            {
                Send(new Plugin(), "Awake");
                Assert.Contains("Repeat Payments could not activate.", error.ToString());
                Assert.False(Harmony.HasAnyPatches(Plugin.Id));
                Assert.Equal(new[] { 2, 1 }, Configure());
            }
            finally
            {
                Console.SetError(stderr);
                // Unpatching with the other mod's own id removes only its patch.
                other.UnpatchAll(other.Id);
            }
        }

        public static IEnumerable<CodeInstruction> GiftCardLimitTwo(IEnumerable<CodeInstruction> instructions)
        {
            var code = instructions.ToList();
            // The first Ldc_I4_1 is the gift-card limit, because that call comes first. If there
            // is no such load, the index is -1 and this line throws.
            code[code.FindIndex(i => i.opcode == OpCodes.Ldc_I4_1)].opcode = OpCodes.Ldc_I4_2;
            return code;
        }

        /// <summary>
        /// AccessTools finds the method by name even if it is not public. The arguments are null
        /// because neither method takes any.
        /// </summary>
        private static void Send(Plugin plugin, string message) => AccessTools.Method(typeof(Plugin), message).Invoke(plugin, null);

        // Runs the game's set-up and gives its gift-card and credit-card limits, in that order.
        private static int[] Configure()
        {
            var call = new VictimCall();
            call.ServerConfigureCardScamRounds(new KolkataOsPlayer());
            // The indexer throws if the set-up stored no limit for a kind.
            return new[] { call.Session.MaxCompletions["gift-card"], call.Session.MaxCompletions["credit-card"] };
        }

        // Runs the transpiler on the stand-in method's own instructions, with the credit-card call's kind
        // and limit replaced.
        private static List<CodeInstruction> Rewrite(string kind, string limitOpCode, int limit)
        {
            var code = PatchProcessor.GetOriginalInstructions(Target);
            // In this IL, the ldstr "credit-card" is followed directly by the limit load, so
            // credit + 1 is that load.
            var credit = code.FindIndex(i => Equals(i.operand, "credit-card"));
            code[credit].operand = kind;
            code[credit + 1] = new CodeInstruction((OpCode)typeof(OpCodes).GetField(limitOpCode).GetValue(null), limit);
            // Applied is static and earlier tests may have set it, so it is cleared before each
            // run.
            PaymentLimitRewrite.Applied = false;
            return PaymentLimitRewrite.Transpiler(code).ToList();
        }
    }
}
