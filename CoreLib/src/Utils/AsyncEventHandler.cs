/*
 * Event-handler delegate shape that returns a Task, so subscribers can be awaited.
 */
using System.Threading.Tasks;

namespace CoreLib.Utils
{
    public delegate Task AsyncEventHandler<TEventArgs>(object sender, TEventArgs e);
}
