/*
 * Lists the licence states the application can be in.
 */
namespace OptiCare
{
    enum LicState { Licensed, Trial, Expired, LicenceExpired }
}
