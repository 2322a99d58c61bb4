internal sealed class ClientLifetimeEvent {
    public readonly string Operation;
    public readonly int Pid;
    public readonly ClientExitResult Result;

    public ClientLifetimeEvent(
        string operation, int pid, ClientExitResult result) {
        Operation = operation; Pid = pid; Result = result;
    }
}
