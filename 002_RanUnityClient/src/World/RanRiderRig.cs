/*
 * Chooses which rider animation subtype a character uses on a vehicle, from the vehicle item's
 * type and parts type.
 */
using UnityEngine;

namespace RanUnityClient.World
{
    public static class RanRiderRig
    {
        public static RanAniSubType ForVehicle(int vehMid, int vehSid)
        {
            RanItemTable.Item item = RanItemTable.Get(vehMid, vehSid);
            string car = null;
            // Takes the first non-null wearing file among slots 0 to 19. The loop stops as soon as
            // one is found.
            for (int i = 0; i < 20 && car == null; i++) car = item?.WearingFile(i);

            if (item == null) return RanAniSubType.HoverBoard;
            bool looks = item.VehicleType >= 1 && item.VehicleType <= 3;
            bool byFile = !string.IsNullOrEmpty(car) && car.ToLowerInvariant().EndsWith(".vcf");
            // Falls back to HoverBoard unless the type is 1 to 3 or a wearing file ends in ".vcf".
            // Type 0 with a ".vcf" file still reaches the default case below.
            if (!looks && !byFile) return RanAniSubType.HoverBoard;

            // A negative parts type counts as 0, so a parts type of -2 gives BikeA.
            int parts = item.VehiclePartsType < 0 ? 0 : item.VehiclePartsType;
            switch (item.VehicleType)
            {
                // Bikes take BikeA offset by the parts type, clamped to 0–3.
                case RanVehicleClient.TypeBike:    return RanAniSubType.BikeA + Mathf.Clamp(parts, 0, 3);
                case RanVehicleClient.TypeCar:     return RanAniSubType.CarA;
                case RanVehicleClient.TypeRearCar: return RanAniSubType.RearCarA;
                default:                           return RanAniSubType.HoverBoard;
            }
        }
    }
}
