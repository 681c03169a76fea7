// DitronWecStream imports this namespace and uses nothing from it yet.
namespace Common.Model.ApiSellModel
{
}
