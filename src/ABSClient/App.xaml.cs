using System.Windows;

namespace ABSClient
{
    public partial class App : Application, IApp
    {
    }
}
