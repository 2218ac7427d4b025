/*
 * Six staff roles, numbered 1 to 6, so 0 names none.
 */
namespace PriveLio.Domain.Identity;

public enum StaffRole
{
    Owner = 1,
    Manager = 2,
    Cashier = 3,
    Accountant = 4,
    Warehouse = 5,
    Auditor = 6,
}
