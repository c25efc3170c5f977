// Stand-in for the two WPF members that the client's linked AuthSession touches; WPF does not run
// here. With no Application, AuthSession raises nothing, as it does on Windows before App starts.
namespace System.Windows
{
    public class Application
    {
        public static Application? Current => null;
        public Threading.Dispatcher Dispatcher { get; } = new();
    }
}

namespace System.Windows.Threading
{
    public class Dispatcher
    {
        public void BeginInvoke(Action action) => action();
    }
}
