/*
 * Lets storage code read and assign an object's identifier without knowing its type.
 */
namespace CoreLib.DataStorage
{
    public interface ILiteDbDto
    {
        public object GetId();

        public void SetId(object v);
    }
}
