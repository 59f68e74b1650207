/*
 * In-memory TCP setting; id and type are fixed at construction, running state changeable only
 * inside the assembly.
 */
namespace ValmeTor.Models;

class TcpSetting(Guid id,string name,Uri ipEp,int type,bool isRunning)
{
    public Guid Id { get; } = id;
    public string Name { get; set; } = name;
    public Uri IPEndPoint { get; set; } = ipEp;

    public int Type { get; } = type;

    public bool IsRunning { get; internal set; } = isRunning;
}
