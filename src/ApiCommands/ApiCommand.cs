/*
 * Abstract base for API commands: the constructor stores the emulated system, the main database
 * and the log database once, and each subclass implements Dispatch to answer a request using them.
 */
namespace Quatezo.Emulator.ApiCommands
{
    public abstract class ApiCommand
    {
        public abstract void Dispatch(HttpServerRequest request);

        public ApiCommand(EmulatedSystem system, ArmadaDatabase database, LogDatabase logDatabase)
        {
            this.System = system;
            this.Database = database;
            this.LogDatabase = logDatabase;
        }

        public ArmadaDatabase Database { get; private set; }
        public LogDatabase LogDatabase { get; private set; }
        public EmulatedSystem System { get; private set; }
    }
}
