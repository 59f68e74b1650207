/*
 * Eight battery-handling modes valued 0 to 7 in declaration order, so inserting a member shifts
 * every later value.
 */
namespace ValmeTor.Models;

public enum BatteryMode
{
    电压等级和电池类型只读标准处理机制,
   
    电压等级只读电池类型可写处理机制,

    不支持锂电类型无默认值标准处理机制,
    
    不支持锂电类型有默认值标准处理机制,
    
    支持锂电类型无默认值标准处理机制,

    支持锂电类型有默认值标准处理机制_协议不支持,
    
    支持锂电类型有默认值标准处理机制_协议支持,

    无额定电压等级无默认值处理机制,
}
