namespace Lisbon
{
    /// <summary>
    /// Takes a line for the log; error marks a failure.
    /// </summary>
    public delegate void MessageHandler(string message, bool error);
}
