/*
 * Runs one public method of PdfSigner from the command line, in place of a web page script. The
 * first argument names the method, and the remaining arguments are converted to its parameter
 * types. The host prints the result and any out values, plus the registry key for registration
 * calls or the signer's result properties for signing calls. Exit code 2 means no matching method,
 * 1 means the method threw, and 0 means it returned.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace PdfSignerHost
{
    /// <summary>
    /// 代替網頁腳本：建立PdfSigner，以參數調用其公開方法，印出結果。
    /// 用法: PdfSignerHost METHOD ARG...
    /// </summary>
    class Program
    {
        /// <summary>
        /// The signer may open Windows Forms windows, which the message loop below waits on, and
        /// these need a single-threaded apartment.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("usage: PdfSignerHost METHOD ARG...");
                return 2;
            }
            string name = args[0];
            // Overloads are told apart only by parameter count, and the first match in GetMethods
            // order wins: "SignInNew3 USER CA" has three arguments, so a two-parameter SignInNew3
            // is chosen.
            MethodInfo method = typeof(Com.Dalbero.Ca.Esign.PdfSigner.PdfSigner).GetMethods()
                .FirstOrDefault(m => m.Name == name && m.GetParameters().Length == args.Length - 1);
            if (method == null)
            {
                Console.WriteLine("PdfSigner has no public method " + name + " with " + (args.Length - 1) + " arguments");
                return 2;
            }
            // Out parameters get null as a placeholder, and Invoke writes their values back into
            // this array for the out-value loop below. Other arguments go through
            // Convert.ChangeType, so a text that doesn't convert throws here, outside the try.
            object[] values = method.GetParameters()
                .Select(p => p.IsOut ? null : Convert.ChangeType(args[p.Position + 1], p.ParameterType)).ToArray();
            // The key may be given with or without the HKEY_CLASSES_ROOT\ prefix; the prefix is
            // stripped because ClassesRoot already is that hive.
            if (name == "RegisterClass")
            {
                // 註冊工具先建立CLSID鍵和InprocServer32子鍵
                Registry.ClassesRoot.CreateSubKey(values[0].ToString().Replace(@"HKEY_CLASSES_ROOT\", "") + @"\InprocServer32").Close();
            }
            // Static methods are invoked with a null target; instance methods get a fresh signer,
            // whose properties are read after signing.
            Com.Dalbero.Ca.Esign.PdfSigner.PdfSigner signer = method.IsStatic ? null : new Com.Dalbero.Ca.Esign.PdfSigner.PdfSigner();
            object result;
            try
            {
                result = method.Invoke(signer, values);
            }
            catch (TargetInvocationException e)
            {
                // Only exceptions thrown inside the method arrive wrapped this way, so the inner
                // one is printed as the method's own error.
                Console.WriteLine(e.InnerException.GetType().Name + ": " + e.InnerException.Message);
                return 1;
            }
            // A null result prints as an empty line, since "" + null is "".
            Console.WriteLine(method.ReturnType == typeof(void) ? "(void)" : "" + result);
            foreach (ParameterInfo p in method.GetParameters().Where(p => p.IsOut))
                Console.WriteLine(p.Name + ": " + values[p.Position]);
            if (name == "RegisterClass" || name == "UnregisterClass")
                PrintKey(Registry.ClassesRoot.OpenSubKey(values[0].ToString().Replace(@"HKEY_CLASSES_ROOT\", "")));
            if (name.StartsWith("SignBy") || name.StartsWith("SignWith"))
            {
                // SignByName4的窗口隱藏執行：處理消息直到窗口關閉
                while (Application.OpenForms.Count > 0)
                {
                    // DoEvents lets the signer's window run and close, and the 20 ms sleep keeps
                    // the loop from spinning. The properties below are read only after the last
                    // form has closed.
                    Application.DoEvents();
                    Thread.Sleep(20);
                }
                Console.WriteLine("SignResult: " + signer.SignResult);
                Console.WriteLine("SignedList: " + signer.SignedList);
                Console.WriteLine("SignSuccessfulList: " + signer.SignSuccessfulList);
                Console.WriteLine("SignErrorList: " + signer.SignErrorList);
                Console.WriteLine("LastErrorMsg: " + signer.LastErrorMsg);
            }
            return 0;
        }

        static void PrintKey(RegistryKey key)
        {
            // Shows what registration left behind: the subkeys, and the CodeBase value, which
            // prints empty when InprocServer32 is missing.
            Console.WriteLine("subkeys: " + string.Join(",", key.GetSubKeyNames()));
            RegistryKey inproc = key.OpenSubKey("InprocServer32");
            Console.WriteLine("CodeBase: " + (inproc == null ? null : inproc.GetValue("CodeBase")));
        }
    }
}
