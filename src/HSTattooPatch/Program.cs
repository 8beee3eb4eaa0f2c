/*
 * Rewrites the body of CharaShapeCustomBase.SetTattooOffsetAndTiling inside a game's
 * Assembly-CSharp.dll with Mono.Cecil, once for each of the two data folders named in Main. Patch
 * loads the assembly with a resolver pointed at its Managed folder and finds the method. It then
 * imports Vector2's constructor and Material's SetTextureOffset and SetTextureScale from
 * UnityEngine, builds a new instruction list, swaps it in and writes the file back in place. The
 * new body treats coordinates of 10000 and above as bands that set two integer arguments to 2048
 * or 4096 and shift the coordinates down before computing texture offset and scale.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Cecil.Rocks;
using Mono.Collections.Generic;

namespace HSTattooPatch
{
    internal class Program
    {
        /// <summary>
        /// Patches one data folder; any exception, such as First() finding no match or the file
        /// being missing, is printed and swallowed, so Main goes on to the next folder.
        /// </summary>
        protected static void Patch(string dataFolder)
        {
            try
            {
                // dataFolder must start with a backslash because it is appended straight to the
                // current directory; "\PlayHome32bit_Data" gives <current
                // directory>\PlayHome32bit_Data\Managed\.
                string lib = Environment.CurrentDirectory + dataFolder + @"\Managed\";
                string asmLocation = lib + "Assembly-CSharp.dll";
                Console.WriteLine("Patching " + asmLocation);
                var resolver = new DefaultAssemblyResolver();
                // The search directory lets the resolver find UnityEngine next to
                // Assembly-CSharp.dll, both while reading and for the Resolve call below.
                resolver.AddSearchDirectory(lib);
                var asm = AssemblyDefinition.ReadAssembly(asmLocation, new ReaderParameters { AssemblyResolver = resolver });
                var type = (from x in asm.MainModule.GetTypes()
                            where x.Name == "CharaShapeCustomBase"
                            select x).First();
                // First() takes the first match by name, so with overloads whichever comes first
                // in metadata order is the one rewritten.
                var method = (from x in type.Methods
                              where x.Name == "SetTattooOffsetAndTiling"
                              select x).First();
                Collection<Instruction> insns = method.Body.Instructions;

                // A body whose first instruction is Nop is left alone and the file is not written;
                // the rewritten body starts with Ldarg_S, so a rerun rebuilds the same body again.
                if (insns[0].OpCode.Code == Code.Nop)
                    return;

                var unity = resolver.Resolve("UnityEngine").MainModule;
                // UnityEngine definitions must be imported into the patched module before
                // instructions can reference them; the first Vector2 constructor found must take
                // two floats to match the two values pushed before each Newobj.
                MethodReference vectorctor = asm.MainModule.Import((from x in (from x in unity.Types where x.Name == "Vector2" select x).First().Methods where x.Name == ".ctor" select x).First());

                var materialMethods = (from x in unity.Types where x.Name == "Material" select x).First().Methods;
                MethodReference setTextureOffset = asm.MainModule.Import((from x in materialMethods where x.Name == "SetTextureOffset" select x).First());
                MethodReference setTextureScale = asm.MainModule.Import((from x in materialMethods where x.Name == "SetTextureScale" select x).First());

                // Parameters[n] is the n-th declared parameter without this; with an instance
                // method's this as argument 0, Ldarg_1, Ldarg_2 and Ldarg_3 load Parameters[0],
                // [1] and [2].
                var newInsns = new List<Instruction>();
                // Branches get newInsns[0] as a placeholder target since their real targets are
                // not built yet. Blt_Un and Bge_Un also branch on NaN, so control falls through to
                // the 2048 case only when both Parameters[6] and [7] lie in [10000, 20000);
                // otherwise it goes to index 25.
                newInsns.Add(Instruction.Create(OpCodes.Ldarg_S, method.Parameters[6]));
                newInsns.Add(Instruction.Create(OpCodes.Ldc_R4, 10000.0f));
                newInsns.Add(Instruction.Create(OpCodes.Blt_Un_S, newInsns[0]));
                newInsns.Add(Instruction.Create(OpCodes.Ldarg_S, method.Parameters[7]));
                newInsns.Add(Instruction.Create(OpCodes.Ldc_R4, 10000.0f));
                newInsns.Add(Instruction.Create(OpCodes.Blt_Un_S, newInsns[0]));
                newInsns.Add(Instruction.Create(OpCodes.Ldarg_S, method.Parameters[6]));
                newInsns.Add(Instruction.Create(OpCodes.Ldc_R4, 20000.0f));
                newInsns.Add(Instruction.Create(OpCodes.Bge_Un_S, newInsns[0]));
                newInsns.Add(Instruction.Create(OpCodes.Ldarg_S, method.Parameters[7]));
                newInsns.Add(Instruction.Create(OpCodes.Ldc_R4, 20000.0f));
                newInsns.Add(Instruction.Create(OpCodes.Bge_Un_S, newInsns[0]));
                // In the 10000 band Parameters[2] and [3] become 2048 and 10000 is subtracted from
                // [6] and [7], then Br_S skips the 4096 test and goes to the shared tail at index
                // 43.
                newInsns.Add(Instruction.Create(OpCodes.Ldc_I4, 2048));
                newInsns.Add(Instruction.Create(OpCodes.Starg_S, method.Parameters[2]));
                newInsns.Add(Instruction.Create(OpCodes.Ldc_I4, 2048));
                newInsns.Add(Instruction.Create(OpCodes.Starg_S, method.Parameters[3]));
                newInsns.Add(Instruction.Create(OpCodes.Ldarg_S, method.Parameters[6]));
                newInsns.Add(Instruction.Create(OpCodes.Ldc_R4, 10000.0f));
                newInsns.Add(Instruction.Create(OpCodes.Sub));
                newInsns.Add(Instruction.Create(OpCodes.Starg_S, method.Parameters[6]));
                newInsns.Add(Instruction.Create(OpCodes.Ldarg_S, method.Parameters[7]));
                newInsns.Add(Instruction.Create(OpCodes.Ldc_R4, 10000.0f));
                newInsns.Add(Instruction.Create(OpCodes.Sub));
                newInsns.Add(Instruction.Create(OpCodes.Starg_S, method.Parameters[7]));
                newInsns.Add(Instruction.Create(OpCodes.Br_S, newInsns[0]));
                // Only if both coordinates are at least 20000 are [2] and [3] set to 4096 and
                // 20000 subtracted; otherwise all arguments reach index 43 unchanged. E.g. (15000,
                // 25000) fails the first test because 25000 >= 20000, then fails here because
                // 15000 < 20000, so nothing changes.
                newInsns.Add(Instruction.Create(OpCodes.Ldarg_S, method.Parameters[6]));
                newInsns.Add(Instruction.Create(OpCodes.Ldc_R4, 20000.0f));
                newInsns.Add(Instruction.Create(OpCodes.Blt_Un_S, newInsns[0]));
                newInsns.Add(Instruction.Create(OpCodes.Ldarg_S, method.Parameters[7]));
                newInsns.Add(Instruction.Create(OpCodes.Ldc_R4, 20000.0f));
                newInsns.Add(Instruction.Create(OpCodes.Blt_Un_S, newInsns[0]));
                newInsns.Add(Instruction.Create(OpCodes.Ldc_I4, 4096));
                newInsns.Add(Instruction.Create(OpCodes.Starg_S, method.Parameters[2]));
                newInsns.Add(Instruction.Create(OpCodes.Ldc_I4, 4096));
                newInsns.Add(Instruction.Create(OpCodes.Starg_S, method.Parameters[3]));
                newInsns.Add(Instruction.Create(OpCodes.Ldarg_S, method.Parameters[6]));
                newInsns.Add(Instruction.Create(OpCodes.Ldc_R4, 20000.0f));
                newInsns.Add(Instruction.Create(OpCodes.Sub));
                newInsns.Add(Instruction.Create(OpCodes.Starg_S, method.Parameters[6]));
                newInsns.Add(Instruction.Create(OpCodes.Ldarg_S, method.Parameters[7]));
                newInsns.Add(Instruction.Create(OpCodes.Ldc_R4, 20000.0f));
                newInsns.Add(Instruction.Create(OpCodes.Sub));
                newInsns.Add(Instruction.Create(OpCodes.Starg_S, method.Parameters[7]));
                // Shared tail: loc0 = P2/P4 and loc1 = P3/P5 form the scale, loc2 = -(P6/P2)*loc0
                // and loc3 = -((P3 - P7 - P5)/P3)*loc1 the offset. E.g. P6=10500, P7=12000,
                // P4=P5=512 gives P2=P3=2048, P6=500, P7=2000, scale (4, 4) and offset
                // (-0.9765625, 0.90625).
                newInsns.Add(Instruction.Create(OpCodes.Ldarg_3));
                newInsns.Add(Instruction.Create(OpCodes.Conv_R4));
                newInsns.Add(Instruction.Create(OpCodes.Ldarg_S, method.Parameters[4]));
                newInsns.Add(Instruction.Create(OpCodes.Conv_R4));
                newInsns.Add(Instruction.Create(OpCodes.Div));
                // Locals 0 to 3 are the method's existing slots, as Variables is never changed, so
                // the body must already declare four locals that can hold these floats.
                newInsns.Add(Instruction.Create(OpCodes.Stloc_0));
                newInsns.Add(Instruction.Create(OpCodes.Ldarg_S, method.Parameters[3]));
                newInsns.Add(Instruction.Create(OpCodes.Conv_R4));
                newInsns.Add(Instruction.Create(OpCodes.Ldarg_S, method.Parameters[5]));
                newInsns.Add(Instruction.Create(OpCodes.Conv_R4));
                newInsns.Add(Instruction.Create(OpCodes.Div));
                newInsns.Add(Instruction.Create(OpCodes.Stloc_1));
                newInsns.Add(Instruction.Create(OpCodes.Ldarg_S, method.Parameters[6]));
                newInsns.Add(Instruction.Create(OpCodes.Ldarg_3));
                newInsns.Add(Instruction.Create(OpCodes.Conv_R4));
                newInsns.Add(Instruction.Create(OpCodes.Div));
                newInsns.Add(Instruction.Create(OpCodes.Neg));
                newInsns.Add(Instruction.Create(OpCodes.Ldloc_0));
                newInsns.Add(Instruction.Create(OpCodes.Mul));
                newInsns.Add(Instruction.Create(OpCodes.Stloc_2));
                newInsns.Add(Instruction.Create(OpCodes.Ldarg_S, method.Parameters[3]));
                newInsns.Add(Instruction.Create(OpCodes.Conv_R4));
                newInsns.Add(Instruction.Create(OpCodes.Ldarg_S, method.Parameters[7]));
                newInsns.Add(Instruction.Create(OpCodes.Sub));
                newInsns.Add(Instruction.Create(OpCodes.Ldarg_S, method.Parameters[5]));
                newInsns.Add(Instruction.Create(OpCodes.Conv_R4));
                newInsns.Add(Instruction.Create(OpCodes.Sub));
                newInsns.Add(Instruction.Create(OpCodes.Ldarg_S, method.Parameters[3]));
                newInsns.Add(Instruction.Create(OpCodes.Conv_R4));
                newInsns.Add(Instruction.Create(OpCodes.Div));
                newInsns.Add(Instruction.Create(OpCodes.Neg));
                newInsns.Add(Instruction.Create(OpCodes.Ldloc_1));
                newInsns.Add(Instruction.Create(OpCodes.Mul));
                newInsns.Add(Instruction.Create(OpCodes.Stloc_3));
                // Argument 1 is the receiver of both Callvirt instructions, so it must be a
                // Material; argument 2 is passed first, then the new Vector2.
                newInsns.Add(Instruction.Create(OpCodes.Ldarg_1));
                newInsns.Add(Instruction.Create(OpCodes.Ldarg_2));
                newInsns.Add(Instruction.Create(OpCodes.Ldloc_2));
                newInsns.Add(Instruction.Create(OpCodes.Ldloc_3));
                newInsns.Add(Instruction.Create(OpCodes.Newobj, vectorctor));
                newInsns.Add(Instruction.Create(OpCodes.Callvirt, setTextureOffset));
                newInsns.Add(Instruction.Create(OpCodes.Ldarg_1));
                newInsns.Add(Instruction.Create(OpCodes.Ldarg_2));
                newInsns.Add(Instruction.Create(OpCodes.Ldloc_0));
                newInsns.Add(Instruction.Create(OpCodes.Ldloc_1));
                newInsns.Add(Instruction.Create(OpCodes.Newobj, vectorctor));
                newInsns.Add(Instruction.Create(OpCodes.Callvirt, setTextureScale));
                newInsns.Add(Instruction.Create(OpCodes.Ret));

                // These indices point into the list above; adding or removing any instruction
                // shifts them, and they must keep targeting 25 (the 4096 test) and 43 (the shared
                // tail).
                newInsns[2].Operand = newInsns[25];
                newInsns[5].Operand = newInsns[25];
                newInsns[8].Operand = newInsns[25];
                newInsns[11].Operand = newInsns[25];
                newInsns[24].Operand = newInsns[43];
                newInsns[27].Operand = newInsns[43];
                newInsns[30].Operand = newInsns[43];

                // Clearing and re-adding keeps the same Body object, so its local variable list
                // stays in place for the Stloc and Ldloc instructions.
                insns.Clear();
                foreach (Instruction curInsn in newInsns)
                    insns.Add(curInsn);

                // Writes over the same file the assembly was read from.
                asm.Write(asmLocation);
            }
            catch (Exception ex)
            {
                // Only the message is printed, without a stack trace, and nothing is written for
                // the failing folder.
                Console.WriteLine("Error Patching:\n" + ex.Message);
            }
        }

        /// <summary>
        /// Patches the 32-bit and then the 64-bit data folder; the calls are independent, so a
        /// missing folder only prints an error.
        /// </summary>
        private static void Main(string[] args)
        {
            Patch(@"\PlayHome32bit_Data");
            Patch(@"\PlayHome64bit_Data");
        }
    }
}
