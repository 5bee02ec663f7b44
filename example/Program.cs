// The COM client: activates MchdCryptoServer.CryptoServer01 by its ProgId, calls an IInterface01 method by name
// (example [-debug] Method arg..., @path reads a file) and prints the JSON.
using System.Reflection;
using System.Runtime.InteropServices;
using MchdCryptoServer;

var arguments = args.ToList();
var type = Assembly.Load("MchdCryptoServer").GetExportedTypes()
    .Single(t => t.GetCustomAttribute<ProgIdAttribute>()?.Value == "MchdCryptoServer.CryptoServer01");
var server = (IInterface01)Activator.CreateInstance(type);
if (arguments.FirstOrDefault() == "-debug")
{
    server.IfDebug = true;
    arguments.RemoveAt(0);
}
var method = typeof(IInterface01).GetMethod(arguments[0]);
var values = method.GetParameters().Select((parameter, i) => Convert.ChangeType(
    arguments[i + 1].StartsWith("@") ? File.ReadAllText(arguments[i + 1].Substring(1)) : arguments[i + 1], parameter.ParameterType));
Console.WriteLine(method.Invoke(server, values.ToArray()));
