/*
 * Prints where a viewer logs in and the JSON body it posts there, built from the user name and
 * password given on the command line.
 */
using System.Text.Json;
using Remote.Shared.Protocol;

if (args.Length != 2)
{
    Console.Error.WriteLine("Aufruf: Protocol.Example <Benutzername> <Passwort>");
    return 1;
}
Console.WriteLine(HubRoutes.DefaultServer + HubRoutes.ViewerLogin);
Console.WriteLine(JsonSerializer.Serialize(new ViewerLoginRequest(args[0], args[1]),
    new JsonSerializerOptions(JsonSerializerDefaults.Web)));
return 0;
