/*
 * Runs console commands: each line's first word names a TFTPServerCOMExtensions method, and the
 * rest are converted to its parameter types; prints what it returns.
 */
#:project ../src/Dravonix.TFTPServer/Dravonix.TFTPServerEx64
using TFTPServerEx64;
var server = new TFTPServerEx();
while (Console.ReadLine()?.Split(' ') is { } words)
{
    var method = typeof(TFTPServerCOMExtensions).GetMethod(words[0])!;
    Console.WriteLine(method.Invoke(server, [.. words[1..].Select((word, i) => Convert.ChangeType(word, method.GetParameters()[i].ParameterType))]));
}
