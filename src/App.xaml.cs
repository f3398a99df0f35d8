using System.Windows;

namespace AiRunner;

public partial class App : Application { }
