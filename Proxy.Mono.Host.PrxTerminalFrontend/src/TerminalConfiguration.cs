/*
 * Holds a session's terminal size and the identities it can run programs as, and tracks which one
 * is current. UserType starts as Anonymous; SetConcreteUser adopts a logged-in identity and
 * switches to Concrete, while DisposeConcreteUser releases it. GetUser maps each type to its
 * stored identity and gives null for Anonymous. Dispose releases the concrete, system and console
 * identities together.
 */
namespace Proxy.Mono.Host.PrxTerminalFrontendLib
{
    /// <summary>
    /// A session's terminal size and identities: the system and console users it may adopt, the
    /// user who logged in by name, and which of them programs run as.
    /// </summary>
    internal class TerminalConfiguration : IDisposable
    {
        public enum ImpersonationUserType
        {
            Anonymous,
            Console,
            System,
            Concrete
        }

        private ITerminalImpersonation? ConcreteUser;

        public TerminalConfiguration(int terminalWidth, int terminalHeight, ITerminalImpersonation? systemUser, bool canBeSystem, ITerminalImpersonation? consoleUser)
        {
            TerminalWidth = terminalWidth;
            TerminalHeight = terminalHeight;
            // The null-forgiving operator only silences the nullable warning, so a null argument
            // is stored as null, which HasSystemUser and HasConsoleUser then report.
            SystemUser = systemUser!;
            CanBeSystem = canBeSystem;
            ConsoleUser = consoleUser!;
        }

        public int TerminalWidth { get; }
        public int TerminalHeight { get; }
        public ImpersonationUserType UserType { get; private set; } = ImpersonationUserType.Anonymous;
        public ITerminalImpersonation SystemUser { get; }
        public bool HasSystemUser => SystemUser != null;
        public ITerminalImpersonation ConsoleUser { get; }
        public bool HasConsoleUser => ConsoleUser != null;
        public bool CanBeSystem { get; }
        // Adjusting a user's session takes the same privilege as being the system.
        public bool CanAdjustSession => CanBeSystem;

        public void SetImpersonationUserType(ImpersonationUserType type)
        {
            UserType = type;
        }

        /// <summary>
        /// Hands out the stored identity itself, which this configuration's Dispose later releases;
        /// for Anonymous it is null.
        /// </summary>
        public ITerminalImpersonation GetImpersonationUserRef() => GetUser(UserType);

        /// <summary>
        /// A copy of the current identity, which the caller disposes; an identity-less one for
        /// Anonymous.
        /// </summary>
        public ITerminalImpersonation GetImpersonationUser()
        {
            if (UserType == ImpersonationUserType.Anonymous)
                return new Mac.MacImpersonation();
            return GetUser(UserType).Clone();
        }

        public Task RunImpersonatedAsyncAsUser(Func<Task> func, ImpersonationUserType type) => GetUser(type).RunImpersonatedAsync(func);

        public void SetConcreteUser(ITerminalImpersonation user)
        {
            // The configuration now owns user, and DisposeConcreteUser or Dispose releases it.
            ConcreteUser = user;
            UserType = ImpersonationUserType.Concrete;
        }

        public void DisposeConcreteUser()
        {
            ConcreteUser?.Dispose();
            ConcreteUser = null;
            // Only a current Concrete choice falls back to Anonymous; a System or Console choice
            // is left as it was.
            if (UserType == ImpersonationUserType.Concrete)
                UserType = ImpersonationUserType.Anonymous;
        }

        public void Dispose()
        {
            DisposeConcreteUser();
            SystemUser?.Dispose();
            ConsoleUser?.Dispose();
        }

        private ITerminalImpersonation GetUser(ImpersonationUserType type)
        {
            switch (type)
            {
                case ImpersonationUserType.System:
                    return SystemUser;
                case ImpersonationUserType.Console:
                    return ConsoleUser;
                case ImpersonationUserType.Concrete:
                    return ConcreteUser!;
            }
            // Anonymous and any value outside the switch arrive here and get null.
            return null!;
        }
    }
}
