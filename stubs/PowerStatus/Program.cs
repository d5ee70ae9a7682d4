/*
 * Stand-in for Windows' power status. Mono's WinForms throws NotImplementedException for
 * SystemInformation.PowerStatus on X11, and Jigglr's engine reads it on every tick. This tool
 * copies Mono's System.Windows.Forms.dll with the getter XplatUIDriver.PowerStatus rewritten to
 * report a desktop on mains power with no battery. stubs/run.sh puts the copy on MONO_PATH, which
 * Mono searches before its GAC.
 * Usage: PowerStatus <System.Windows.Forms.dll> <output .dll>
 */
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;

var module = ModuleDefinition.ReadModule(args[0]);
var powerStatus = module.GetType("System.Windows.Forms.PowerStatus");
// The internal constructor (BatteryChargeStatus, int fullLifetime, float lifePercent, int lifeRemaining, PowerLineStatus).
var constructor = powerStatus.Methods.Single(m => m.IsConstructor && m.Parameters.Count == 5);
var getter = module.GetType("System.Windows.Forms.XplatUIDriver").Properties.Single(p => p.Name == "PowerStatus").GetMethod;

var body = getter.Body;
body.Instructions.Clear();
body.ExceptionHandlers.Clear();
body.Variables.Clear();
var il = body.GetILProcessor();
il.Emit(OpCodes.Ldc_I4, 128);  // BatteryChargeStatus.NoSystemBattery
il.Emit(OpCodes.Ldc_I4_M1);    // full lifetime unknown
il.Emit(OpCodes.Ldc_R4, 1f);   // 100 %
il.Emit(OpCodes.Ldc_I4_M1);    // remaining lifetime unknown
il.Emit(OpCodes.Ldc_I4_1);     // PowerLineStatus.Online
il.Emit(OpCodes.Newobj, constructor);
il.Emit(OpCodes.Ret);

module.Write(args[1]);
System.Console.WriteLine("PowerStatus stand-in written to " + args[1]);
