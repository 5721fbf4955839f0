/*
 * Lists the two winding directions: clockwise and counterclockwise.
 */
namespace Triangulator
{
    public enum WindingOrder
    {
        Clockwise,
        CounterClockwise
    }
}
