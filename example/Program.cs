/*
 * Saves a five-field secret bundle to a file or loads and prints one, based on the arguments, and
 * returns 0 on success, 1 on failure and 2 for usage.
 */
using CallRecorder;

var store = new ProtectedClientSecretStore();
if (args.Length is 6 or 7 && args[0] == "save")
{
    // With six arguments the optional enrollment code is stored as an empty string.
    var saved = store.Save(args[1], new(args[2], args[3], args[4], args[5], args.Length > 6 ? args[6] : ""));
    Console.WriteLine(saved ? $"Saved to '{args[1]}'" : $"Not saved to '{args[1]}'");
    return saved ? 0 : 1;
}
if (args.Length == 2 && args[0] == "load")
{
    var bundle = store.Load(args[1]);
    Console.WriteLine(bundle);
    return bundle.HasAny ? 0 : 1;
}
Console.WriteLine("usage: save FILE MINIO_ACCESS_KEY MINIO_SECRET_KEY SUPERVISION_API_KEY DEVICE_TOKEN [ENROLLMENT_CODE]");
Console.WriteLine("       load FILE");
return 2;
