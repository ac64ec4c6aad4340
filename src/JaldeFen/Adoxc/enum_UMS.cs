/*
 * Three levels U, M and S, numbered 3 down to 1.
 */
namespace JaldeFen.Adoxc
{
    public enum enum_UMS
    {
        U = 3,
        M = 2,
        S = 1
    }
}
