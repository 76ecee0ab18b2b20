/*
 * The explicit 1 keeps MLKEM768's numeric value independent of member order, and 0 matches no
 * member.
 */
namespace LanvoTec.Client.API.Infrastructure.Entities;

public enum RotatingKeyType
{
    MLKEM768 = 1
}
