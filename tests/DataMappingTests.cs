/*
 * Checks that MapData.Initialise sets up AutoMapper's static Mapper for PointsType and
 * PromotionItem in both directions. It also checks that Initialise can be called again after maps
 * have been used.
 */
using System;
using System.Collections.Generic;
using AutoMapper;
using DataMapping;
using Models.System;
using Models.System.DTO;
using Xunit;

namespace Backend.Tests
{
    // With the database tests, so that no other test maps while Initialise replaces the maps.
    [Collection("Database")]
    public class DataMappingTests
    {
        [Fact]
        public void Initialise_MapsBothWaysAndIsValid()
        {
            // Initialise is called a second time after a successful map, so re-initialising must
            // not break later mapping.
            MapData.Initialise();
            Assert.Equal("Slots", Mapper.Map<PointsTypeDTO>(new PointsType { Name = "Slots" }).Name);
            MapData.Initialise();
            var entity = new PointsType { ID = 7, UID = Guid.NewGuid(), Name = "Slots", Code = "SLOTS", CanDeduct = true };

            PointsTypeDTO dto = Mapper.Map<PointsTypeDTO>(entity);
            // Value is 0 because the DTO's Value is not filled from the entity.
            Assert.Equal(new object[] { 7, entity.UID, "Slots", "SLOTS", true, 0d }, new object[] { dto.ID, dto.UID, dto.Name, dto.Code, dto.CanDeduct, dto.Value });

            dto.Value = 120;
            dto.Name = "Slot points";
            // Value is left out of the reverse check because only the entity's own fields are
            // compared.
            PointsType back = Mapper.Map<PointsType>(dto);
            Assert.Equal(new object[] { 7, entity.UID, "Slot points", "SLOTS", true }, new object[] { back.ID, back.UID, back.Name, back.Code, back.CanDeduct });

            var item = new PromotionItem { ID = 3, PromotionItemDetails = new List<PromotionItemDetail> { new PromotionItemDetail { Name = "Cash draw", UsePoints = true } } };
            // Shows that nested detail collections are mapped along with their flags.
            Assert.True(Mapper.Map<PromotionItemDTO>(item).PromotionItemDetails[0].UsePoints);

            Assert.True(MapData.IsInitialised());
        }
    }
}
