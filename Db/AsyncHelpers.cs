namespace Seldanix.GISquirrel.Pro.Db
{
    /// <summary>
    /// Runs async code synchronously, on the thread pool so that it can't deadlock on the caller's context.
    /// </summary>
    public static class AsyncHelpers
    {
        public static T RunSync<T>(Func<Task<T>> func)
        {
            return Task.Run(func).GetAwaiter().GetResult();
        }

        public static void RunSync(Func<Task> func)
        {
            Task.Run(func).GetAwaiter().GetResult();
        }
    }
}
