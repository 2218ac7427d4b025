/*
 * Where credit comes from. None is 0, so a default value means none.
 */
namespace PriveLio.Domain.Parties;

public enum CreditSource
{
    None = 0,
    Own = 1,
    Group = 2,
}
