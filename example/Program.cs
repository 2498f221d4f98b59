using System;
using System.Linq;
using System.Reflection;
using CalviBex;
using PriroZa;

namespace Brabenex.Example
{
    /// <summary>
    /// Reads one call a line, the method name and its arguments separated by '|'
    /// (DeviceColorControl|Desk Light|255|0|0), makes it on one ConnectBrabenex kept for the whole run
    /// or on a GetBrabenexMacGidInfo, and prints what it returns.
    /// </summary>
    class Program
    {
        static void Main()
        {
            object[] targets = { new ConnectBrabenex(), new GetBrabenexMacGidInfo() };
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                var parts = line.Split('|');
                var call = targets
                    .SelectMany(t => t.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly), (t, m) => new { Target = t, Method = m })
                    .FirstOrDefault(c => c.Method.Name == parts[0] && c.Method.GetParameters().Length == parts.Length - 1);
                if (call == null)
                {
                    Console.WriteLine("cannot call " + line + ": no such method with " + (parts.Length - 1) + " arguments");
                    continue;
                }
                try
                {
                    var arguments = call.Method.GetParameters().Select((p, i) => Convert.ChangeType(parts[i + 1], p.ParameterType)).ToArray();
                    Console.WriteLine(call.Method.Invoke(call.Target, arguments));
                }
                catch (Exception e) when (e is FormatException || e is OverflowException)
                {
                    Console.WriteLine("cannot call " + line + ": " + e.Message);
                }
            }
        }
    }
}
