using System.Windows;

namespace GarraVel.Client;

public partial class App : Application
{
}
