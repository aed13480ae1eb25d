/*
 * Reports validity as a bool and passes the error text back through an out parameter.
 */
namespace Brarovo.Integration
{
    public interface IValidatable
    {
        bool Validate(out string error);
    }
}
