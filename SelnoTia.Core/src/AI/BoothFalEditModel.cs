/*
 * Lists the two edit models the booth can choose between.
 */
namespace SelnoTia.Core.AI;

public enum BoothFalEditModel
{
    Seedream45Edit,
    NanoBanana2Edit,
}
