// Stand-in for the phone: dotnet run --project stubs/phone -- [SERVER] [--store FILE]
// Starts the app against SERVER (default http://127.0.0.1:5080), prints the shown page, and
// reads commands from standard input: type NAME TEXT, tap NAME-OR-TEXT, toggle NAME,
// pick NAME INDEX, back, quit.
using Stubs.Phone;

var store = Path.Combine(Path.GetTempPath(), "my_lorlaTra-phone.json");
var server = "http://127.0.0.1:5080";
for (int i = 0; i < args.Length; i++)
{
    if (args[i] == "--store")
        store = args[++i];
    else
        server = args[i];
}

var phone = new Phone(Console.Out, store);
Phone.SetServer(server);
phone.Start();
phone.Print();
for (string line; (line = Console.ReadLine()) != null && phone.Run(line);)
{
}
