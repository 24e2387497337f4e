using System;
using System.Threading.Tasks;

namespace QuariLor
{
    // The UWP host's part: a page would bind to RecPlayerCore and call it from its buttons; here each line typed is a button press
    static class App
    {
        static void Main()
        {
            var core = new RecPlayerCore();
            core.PropertyChanged += (sender, e) => Console.WriteLine($"{e.PropertyName} = {typeof(RecPlayerCore).GetProperty(e.PropertyName).GetValue(core)}");
            Console.WriteLine("Commands: record, stop, play, pause (end of input quits)");

            for (string line; (line = Console.ReadLine()) != null;)
            {
                switch (line.Trim())
                {
                    case "record": core.StartRecord().ContinueWith(task => Console.WriteLine($"Recording failed: {task.Exception.InnerException.Message}"), TaskContinuationOptions.OnlyOnFaulted); break;
                    case "stop": core.StopRecord(); break;
                    case "play": core.Play(); break;
                    case "pause": core.Pause(); break;
                }
            }
        }
    }
}
