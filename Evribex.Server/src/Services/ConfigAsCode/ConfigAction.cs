/*
 * Three kinds of configuration change, valued Create 0, Update 1, Delete 2.
 */
namespace Evribex.Server.Services.ConfigAsCode;

public enum ConfigAction
{
    Create,
    Update,
    Delete
}
