/*
 * Three plan states, with None as the enum's default value.
 */
namespace SoldaNex
{
    public enum PlanChoice
    {
        None,
        Enterprise,
        Individual
    }
}
