namespace ZenreLio.Launcher;

public sealed class StoreException : LauncherException
{
    public StoreException(string code, int status, string message, long? price = null, long? gold = null)
        : base(message)
    {
        Code = code;
        Status = status;
        Price = price;
        Gold = gold;
    }

    public string Code { get; }
    public int Status { get; }
    public long? Price { get; }
    public long? Gold { get; }
    public bool Final => Status is >= 400 and < 500;
}
