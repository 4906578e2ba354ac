namespace TopDownActionRPG.Expedition
{
}
