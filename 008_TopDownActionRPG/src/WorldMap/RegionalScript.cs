/*
 * Hosts a Chakra JSRT runtime through P/Invoke. The constructor creates a runtime and context,
 * makes it current, defines regionalSeed, and runs the model source. Argument sets the global
 * regionalArgument string, Run and Evaluate execute snippets, Tick calls RegionHost.tick, and
 * Pixels copies a typed array out. Any nonzero JSRT code becomes an InvalidOperationException, and
 * when the script threw, the exception's text is used instead. JSRT needs the context current on
 * the calling thread, so calls belong on the thread that built it.
 */
using System; using System.Runtime.InteropServices; using UnityEngine;
namespace TopDownActionRPG.WorldMap {
/// <summary>Chakra/JSRT host for the shared deterministic regional model.</summary>
internal sealed class RegionalScript:IDisposable{
 [DllImport("Chakra.dll")] static extern int JsCreateRuntime(uint flags,IntPtr callback,out IntPtr runtime);
 [DllImport("Chakra.dll")] static extern int JsCreateContext(IntPtr runtime,out IntPtr context);
 [DllImport("Chakra.dll")] static extern int JsSetCurrentContext(IntPtr context);
 [DllImport("Chakra.dll")] static extern int JsDisposeRuntime(IntPtr runtime);
 [DllImport("Chakra.dll",ExactSpelling=true,CharSet=CharSet.Unicode)] static extern int JsRunScript(string source,UIntPtr key,string name,out IntPtr result);
 [DllImport("Chakra.dll")] static extern int JsGetAndClearException(out IntPtr error);
 [DllImport("Chakra.dll")] static extern int JsConvertValueToString(IntPtr value,out IntPtr result);
 [DllImport("Chakra.dll")] static extern int JsStringToPointer(IntPtr value,out IntPtr buffer,out UIntPtr length);
 [DllImport("Chakra.dll",ExactSpelling=true,CharSet=CharSet.Unicode)] static extern int JsPointerToString(string text,UIntPtr length,out IntPtr value);
 [DllImport("Chakra.dll")] static extern int JsGetGlobalObject(out IntPtr global);
 [DllImport("Chakra.dll",ExactSpelling=true,CharSet=CharSet.Unicode)] static extern int JsGetPropertyIdFromName(string name,out IntPtr property);
 [DllImport("Chakra.dll")] static extern int JsSetProperty(IntPtr target,IntPtr property,IntPtr value,[MarshalAs(UnmanagedType.U1)] bool strict);
 [DllImport("Chakra.dll")] static extern int JsGetTypedArrayStorage(IntPtr value,out IntPtr buffer,out uint bytes,out int kind,out int elementSize);
 [DllImport("Chakra.dll")] static extern int JsIntToNumber(int number,out IntPtr value);
 [DllImport("Chakra.dll")] static extern int JsCallFunction(IntPtr function,IntPtr[] args,ushort count,out IntPtr result);
 public void Tick(int step){
  if(tickFunction==IntPtr.Zero)tickFunction=Evaluate("RegionHost.tick");
  // The function handle is fetched on the first call and reused after that. It is called with the
  // global object as this and the step number as its one argument.
  Check(JsIntToNumber(step,out var n));Check(JsGetGlobalObject(out var g));int status=JsCallFunction(tickFunction,new[]{g,n},2,out _);if(status!=0&&JsGetAndClearException(out var error)==0)throw new InvalidOperationException("Regional simulation: "+Text(error));Check(status);}
 /// <summary>
 /// Copies the typed array's backing bytes into a new managed array. The checked cast throws for
 /// storage larger than int.MaxValue.
 /// </summary>
 public byte[] Pixels(int season){Check(JsGetTypedArrayStorage(Evaluate("regionalPixels("+season+")"),out var buffer,out var bytes,out _,out _));var pixels=new byte[checked((int)bytes)];Marshal.Copy(buffer,pixels,0,pixels.Length);return pixels;}
 IntPtr runtime,context,tickFunction;uint sequence;
 /// <summary>
 /// If any setup step fails, the partly built runtime is disposed before the exception is rethrown.
 /// </summary>
 public RegionalScript(string source,int seed){try{Check(JsCreateRuntime(0,IntPtr.Zero,out runtime));Check(JsCreateContext(runtime,out context));Check(JsSetCurrentContext(context));Run("var regionalSeed="+seed+";",false);Run(source,false);}catch{Dispose();throw;}}
 static void Check(int code){if(code!=0)throw new InvalidOperationException("Regional simulation JSRT error "+code.ToString("X"));}
 /// <summary>
 /// The length JsStringToPointer reports is in UTF-16 characters, which matches PtrToStringUni.
 /// </summary>
 static string Text(IntPtr value){Check(JsConvertValueToString(value,out var s));Check(JsStringToPointer(s,out var b,out var n));return Marshal.PtrToStringUni(b,checked((int)n.ToUInt64()));}
 public string Run(string code,bool read=false){var result=Evaluate(code);return read?Text(result):null;}
 /// <summary>
 /// Each evaluation gets a fresh source-context key from the counter, and unchecked lets it wrap. A
 /// pending script exception is reported as text, and otherwise the raw status code is reported.
 /// </summary>
 IntPtr Evaluate(string code){var scriptSequence=unchecked(++sequence);int status=JsRunScript(code,(UIntPtr)scriptSequence,"RegionalModel",out var result);if(status!=0&&JsGetAndClearException(out var error)==0)throw new InvalidOperationException("Regional simulation: "+Text(error));Check(status);return result;}
 /// <summary>
 /// Null becomes an empty string. Length is passed in UTF-16 code units, matching .NET's string
 /// Length.
 /// </summary>
 public void Argument(string text){text??="";Check(JsGetGlobalObject(out var global));Check(JsGetPropertyIdFromName("regionalArgument",out var property));Check(JsPointerToString(text,(UIntPtr)(ulong)text.Length,out var value));Check(JsSetProperty(global,property,value,true));}
 /// <summary>
 /// The current context is cleared before the runtime is disposed. Zeroing runtime makes further
 /// Dispose calls return early.
 /// </summary>
 public void Dispose(){if(runtime==IntPtr.Zero)return;JsSetCurrentContext(IntPtr.Zero);JsDisposeRuntime(runtime);runtime=IntPtr.Zero;}}}
