namespace Provider.JalleMex.PropertSlotsInfo
{
    using System;
    using System.Xml.Serialization;

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(Namespace = "http://casino.example/schemas/GamingSchemas/gaming/property/SlotsInfo/v1.01", ConfigurationName = "PropertSlotsInfo.SlotsInfoService")]
    public interface SlotsInfoService
    {
        [System.ServiceModel.OperationContractAttribute(Action = "http://casino.example/schemas/GamingSchemas/gaming/property/SlotsInfo/v1.01/SlotsInfoService/GetMachineJackpots", ReplyAction = "http://casino.example/schemas/GamingSchemas/gaming/property/SlotsInfo/v1.01/SlotsInfoService/GetMachineJackpotsResponse")]
        GetSlotMachineJackpotResponse GetMachineJackpots(GetSlotMachineJackpotRequest reqst);
        
        [System.ServiceModel.OperationContractAttribute(Action = "http://casino.example/schemas/GamingSchemas/gaming/property/SlotsInfo/v1.01/SlotsInfoService/GetMachineJackpots", ReplyAction = "http://casino.example/schemas/GamingSchemas/gaming/property/SlotsInfo/v1.01/SlotsInfoService/GetMachineJackpotsResponse")]
        System.Threading.Tasks.Task<GetSlotMachineJackpotResponse> GetMachineJackpotsAsync(GetSlotMachineJackpotRequest reqst);
        
        [System.ServiceModel.OperationContractAttribute(Action = "http://casino.example/schemas/GamingSchemas/gaming/property/SlotsInfo/v1.01/SlotsInfoService/GetJackpotPayouts", ReplyAction = "http://casino.example/schemas/GamingSchemas/gaming/property/SlotsInfo/v1.01/SlotsInfoService/GetJackpotPayoutsResponse")]
        GetJackpotPayoutResponse GetJackpotPayouts(GetJackpotPayoutRequest reqst);
        
        [System.ServiceModel.OperationContractAttribute(Action = "http://casino.example/schemas/GamingSchemas/gaming/property/SlotsInfo/v1.01/SlotsInfoService/GetJackpotPayouts", ReplyAction = "http://casino.example/schemas/GamingSchemas/gaming/property/SlotsInfo/v1.01/SlotsInfoService/GetJackpotPayoutsResponse")]
        System.Threading.Tasks.Task<GetJackpotPayoutResponse> GetJackpotPayoutsAsync(GetJackpotPayoutRequest reqst);
        
        [System.ServiceModel.OperationContractAttribute(Action = "http://casino.example/schemas/GamingSchemas/gaming/property/SlotsInfo/v1.01/SlotsInfoService/GetPlayerSearch", ReplyAction = "http://casino.example/schemas/GamingSchemas/gaming/property/SlotsInfo/v1.01/SlotsInfoService/GetPlayerSearchResponse")]
        GetPlayersResponse GetPlayerSearch(GetPlayersRequest reqst);
        
        [System.ServiceModel.OperationContractAttribute(Action = "http://casino.example/schemas/GamingSchemas/gaming/property/SlotsInfo/v1.01/SlotsInfoService/GetPlayerSearch", ReplyAction = "http://casino.example/schemas/GamingSchemas/gaming/property/SlotsInfo/v1.01/SlotsInfoService/GetPlayerSearchResponse")]
        System.Threading.Tasks.Task<GetPlayersResponse> GetPlayerSearchAsync(GetPlayersRequest reqst);
        
        [System.ServiceModel.OperationContractAttribute(Action = "http://casino.example/schemas/GamingSchemas/gaming/property/SlotsInfo/v1.01/SlotsInfoService/CheckPlayerSearch", ReplyAction = "http://casino.example/schemas/GamingSchemas/gaming/property/SlotsInfo/v1.01/SlotsInfoService/CheckPlayerSearchResponse")]
        GetPlayersResponse CheckPlayerSearch(CheckPlayerRequest reqst);
        
        [System.ServiceModel.OperationContractAttribute(Action = "http://casino.example/schemas/GamingSchemas/gaming/property/SlotsInfo/v1.01/SlotsInfoService/CheckPlayerSearch", ReplyAction = "http://casino.example/schemas/GamingSchemas/gaming/property/SlotsInfo/v1.01/SlotsInfoService/CheckPlayerSearchResponse")]
        System.Threading.Tasks.Task<GetPlayersResponse> CheckPlayerSearchAsync(CheckPlayerRequest reqst);
        
        [System.ServiceModel.OperationContractAttribute(Action = "http://casino.example/schemas/GamingSchemas/gaming/property/SlotsInfo/v1.01/SlotsInfoService/GetPlayerPermissions", ReplyAction = "http://casino.example/schemas/GamingSchemas/gaming/property/SlotsInfo/v1.01/SlotsInfoService/GetPlayerPermissionsResponse")]
        GetPlayersPermissionResponse GetPlayerPermissions(GetPlayerPermissionRequest reqst);
        
        [System.ServiceModel.OperationContractAttribute(Action = "http://casino.example/schemas/GamingSchemas/gaming/property/SlotsInfo/v1.01/SlotsInfoService/GetPlayerPermissions", ReplyAction = "http://casino.example/schemas/GamingSchemas/gaming/property/SlotsInfo/v1.01/SlotsInfoService/GetPlayerPermissionsResponse")]
        System.Threading.Tasks.Task<GetPlayersPermissionResponse> GetPlayerPermissionsAsync(GetPlayerPermissionRequest reqst);
        
        [System.ServiceModel.OperationContractAttribute(Action = "http://casino.example/schemas/GamingSchemas/gaming/property/SlotsInfo/v1.01/SlotsInfoService/GetPlayerAccount", ReplyAction = "http://casino.example/schemas/GamingSchemas/gaming/property/SlotsInfo/v1.01/SlotsInfoService/GetPlayerAccountResponse")]
        GetAccountResponse GetPlayerAccount(GetAccountRequest reqst);
        
        [System.ServiceModel.OperationContractAttribute(Action = "http://casino.example/schemas/GamingSchemas/gaming/property/SlotsInfo/v1.01/SlotsInfoService/GetPlayerAccount", ReplyAction = "http://casino.example/schemas/GamingSchemas/gaming/property/SlotsInfo/v1.01/SlotsInfoService/GetPlayerAccountResponse")]
        System.Threading.Tasks.Task<GetAccountResponse> GetPlayerAccountAsync(GetAccountRequest reqst);
        
        [System.ServiceModel.OperationContractAttribute(Action = "http://casino.example/schemas/GamingSchemas/gaming/property/SlotsInfo/v1.01/SlotsInfoService/GetPlayerPlayInfo", ReplyAction = "http://casino.example/schemas/GamingSchemas/gaming/property/SlotsInfo/v1.01/SlotsInfoService/GetPlayerPlayInfoResponse")]
        GetPlayerPlayResponse GetPlayerPlayInfo(GetPlayerPlayRequest reqst);
        
        [System.ServiceModel.OperationContractAttribute(Action = "http://casino.example/schemas/GamingSchemas/gaming/property/SlotsInfo/v1.01/SlotsInfoService/GetPlayerPlayInfo", ReplyAction = "http://casino.example/schemas/GamingSchemas/gaming/property/SlotsInfo/v1.01/SlotsInfoService/GetPlayerPlayInfoResponse")]
        System.Threading.Tasks.Task<GetPlayerPlayResponse> GetPlayerPlayInfoAsync(GetPlayerPlayRequest reqst);
        
        [System.ServiceModel.OperationContractAttribute(Action = "http://casino.example/schemas/GamingSchemas/gaming/property/SlotsInfo/v1.01/SlotsInfoService/GetPlayerActiveCards", ReplyAction = "http://casino.example/schemas/GamingSchemas/gaming/property/SlotsInfo/v1.01/SlotsInfoService/GetPlayerActiveCardsResponse")]
        GetActiveCardsResponse GetPlayerActiveCards(GetActiveCardsRequest reqst);
        
        [System.ServiceModel.OperationContractAttribute(Action = "http://casino.example/schemas/GamingSchemas/gaming/property/SlotsInfo/v1.01/SlotsInfoService/GetPlayerActiveCards", ReplyAction = "http://casino.example/schemas/GamingSchemas/gaming/property/SlotsInfo/v1.01/SlotsInfoService/GetPlayerActiveCardsResponse")]
        System.Threading.Tasks.Task<GetActiveCardsResponse> GetPlayerActiveCardsAsync(GetActiveCardsRequest reqst);
        
        [System.ServiceModel.OperationContractAttribute(Action = "http://casino.example/schemas/GamingSchemas/gaming/property/SlotsInfo/v1.01/SlotsInfoService/GetPointsBalances", ReplyAction = "http://casino.example/schemas/GamingSchemas/gaming/property/SlotsInfo/v1.01/SlotsInfoService/GetPointsBalancesResponse")]
        GetPointsBalanceResponse GetPointsBalances(GetPointsBalancesRequest reqst);
        
        [System.ServiceModel.OperationContractAttribute(Action = "http://casino.example/schemas/GamingSchemas/gaming/property/SlotsInfo/v1.01/SlotsInfoService/GetPointsBalances", ReplyAction = "http://casino.example/schemas/GamingSchemas/gaming/property/SlotsInfo/v1.01/SlotsInfoService/GetPointsBalancesResponse")]
        System.Threading.Tasks.Task<GetPointsBalanceResponse> GetPointsBalancesAsync(GetPointsBalancesRequest reqst);
        
        [System.ServiceModel.OperationContractAttribute(Action = "http://casino.example/schemas/GamingSchemas/gaming/property/SlotsInfo/v1.01/SlotsInfoService/GetPointsTransaction", ReplyAction = "http://casino.example/schemas/GamingSchemas/gaming/property/SlotsInfo/v1.01/SlotsInfoService/GetPointsTransactionResponse")]
        GetPointsTranResponse GetPointsTransaction(GetPointsTranRequest reqst);
        
        [System.ServiceModel.OperationContractAttribute(Action = "http://casino.example/schemas/GamingSchemas/gaming/property/SlotsInfo/v1.01/SlotsInfoService/GetPointsTransaction", ReplyAction = "http://casino.example/schemas/GamingSchemas/gaming/property/SlotsInfo/v1.01/SlotsInfoService/GetPointsTransactionResponse")]
        System.Threading.Tasks.Task<GetPointsTranResponse> GetPointsTransactionAsync(GetPointsTranRequest reqst);
        
        [System.ServiceModel.OperationContractAttribute(Action = "http://casino.example/schemas/GamingSchemas/gaming/property/SlotsInfo/v1.01/SlotsInfoService/GetGameCelebrationsByValue", ReplyAction = "http://casino.example/schemas/GamingSchemas/gaming/property/SlotsInfo/v1.01/SlotsInfoService/GetGameCelebrationsByValueResponse")]
        GetGameCelebrationsResponse GetGameCelebrationsByValue(GetGameCelebrationsValueRequest reqst);
        
        [System.ServiceModel.OperationContractAttribute(Action = "http://casino.example/schemas/GamingSchemas/gaming/property/SlotsInfo/v1.01/SlotsInfoService/GetGameCelebrationsByValue", ReplyAction = "http://casino.example/schemas/GamingSchemas/gaming/property/SlotsInfo/v1.01/SlotsInfoService/GetGameCelebrationsByValueResponse")]
        System.Threading.Tasks.Task<GetGameCelebrationsResponse> GetGameCelebrationsByValueAsync(GetGameCelebrationsValueRequest reqst);
        
        [System.ServiceModel.OperationContractAttribute(Action = "http://casino.example/schemas/GamingSchemas/gaming/property/SlotsInfo/v1.01/SlotsInfoService/GetGameCelebrationsByMachine", ReplyAction = "http://casino.example/schemas/GamingSchemas/gaming/property/SlotsInfo/v1.01/SlotsInfoService/GetGameCelebrationsByMachineResponse")]
        GetGameCelebrationsResponse GetGameCelebrationsByMachine(GetGameCelebrationsMachineRequest reqst);
        
        [System.ServiceModel.OperationContractAttribute(Action = "http://casino.example/schemas/GamingSchemas/gaming/property/SlotsInfo/v1.01/SlotsInfoService/GetGameCelebrationsByMachine", ReplyAction = "http://casino.example/schemas/GamingSchemas/gaming/property/SlotsInfo/v1.01/SlotsInfoService/GetGameCelebrationsByMachineResponse")]
        System.Threading.Tasks.Task<GetGameCelebrationsResponse> GetGameCelebrationsByMachineAsync(GetGameCelebrationsMachineRequest reqst);
        
        [System.ServiceModel.OperationContractAttribute(Action = "http://casino.example/schemas/GamingSchemas/gaming/property/SlotsInfo/v1.01/SlotsInfoService/GetMeterMovementSum", ReplyAction = "http://casino.example/schemas/GamingSchemas/gaming/property/SlotsInfo/v1.01/SlotsInfoService/GetMeterMovementSumResponse")]
        GetMeterMovementResponse GetMeterMovementSum(GetMeterMovementRequest reqst);
        
        [System.ServiceModel.OperationContractAttribute(Action = "http://casino.example/schemas/GamingSchemas/gaming/property/SlotsInfo/v1.01/SlotsInfoService/GetMeterMovementSum", ReplyAction = "http://casino.example/schemas/GamingSchemas/gaming/property/SlotsInfo/v1.01/SlotsInfoService/GetMeterMovementSumResponse")]
        System.Threading.Tasks.Task<GetMeterMovementResponse> GetMeterMovementSumAsync(GetMeterMovementRequest reqst);
        
        [System.ServiceModel.OperationContractAttribute(Action = "http://casino.example/schemas/GamingSchemas/gaming/property/SlotsInfo/v1.01/SlotsInfoService/TestConnection", ReplyAction = "http://casino.example/schemas/GamingSchemas/gaming/property/SlotsInfo/v1.01/SlotsInfoService/TestConnectionResponse")]
        void TestConnection();
        
        [System.ServiceModel.OperationContractAttribute(Action = "http://casino.example/schemas/GamingSchemas/gaming/property/SlotsInfo/v1.01/SlotsInfoService/TestConnection", ReplyAction = "http://casino.example/schemas/GamingSchemas/gaming/property/SlotsInfo/v1.01/SlotsInfoService/TestConnectionResponse")]
        System.Threading.Tasks.Task TestConnectionAsync();
        
        [System.ServiceModel.OperationContractAttribute(Action = "http://casino.example/schemas/GamingSchemas/gaming/property/SlotsInfo/v1.01/SlotsInfoService/GetLocalPointsBalances", ReplyAction = "http://casino.example/schemas/GamingSchemas/gaming/property/SlotsInfo/v1.01/SlotsInfoService/GetLocalPointsBalancesResponse")]
        GetLocalPointsBalanceResponse GetLocalPointsBalances(GetPointsBalancesRequest reqst);
        
        [System.ServiceModel.OperationContractAttribute(Action = "http://casino.example/schemas/GamingSchemas/gaming/property/SlotsInfo/v1.01/SlotsInfoService/GetLocalPointsBalances", ReplyAction = "http://casino.example/schemas/GamingSchemas/gaming/property/SlotsInfo/v1.01/SlotsInfoService/GetLocalPointsBalancesResponse")]
        System.Threading.Tasks.Task<GetLocalPointsBalanceResponse> GetLocalPointsBalancesAsync(GetPointsBalancesRequest reqst);
        
        [System.ServiceModel.OperationContractAttribute(Action = "http://casino.example/schemas/GamingSchemas/gaming/property/SlotsInfo/v1.01/SlotsInfoService/DoMicrosBalancerequest", ReplyAction = "http://casino.example/schemas/GamingSchemas/gaming/property/SlotsInfo/v1.01/SlotsInfoService/DoMicrosBalancerequestResponse")]
        LeisurePointsBalanceResponse DoMicrosBalancerequest(LeisurePointsBalanceRequest reqst);
        
        [System.ServiceModel.OperationContractAttribute(Action = "http://casino.example/schemas/GamingSchemas/gaming/property/SlotsInfo/v1.01/SlotsInfoService/DoMicrosBalancerequest", ReplyAction = "http://casino.example/schemas/GamingSchemas/gaming/property/SlotsInfo/v1.01/SlotsInfoService/DoMicrosBalancerequestResponse")]
        System.Threading.Tasks.Task<LeisurePointsBalanceResponse> DoMicrosBalancerequestAsync(LeisurePointsBalanceRequest reqst);
        
        [System.ServiceModel.OperationContractAttribute(Action = "http://casino.example/schemas/GamingSchemas/gaming/property/SlotsInfo/v1.01/SlotsInfoService/DoLeisurePointsRedemption", ReplyAction = "http://casino.example/schemas/GamingSchemas/gaming/property/SlotsInfo/v1.01/SlotsInfoService/DoLeisurePointsRedemptionResponse")]
        LeisurePointsRedemptionResponse DoLeisurePointsRedemption(LeisurePointsRedemptionRequest reqst);
        
        [System.ServiceModel.OperationContractAttribute(Action = "http://casino.example/schemas/GamingSchemas/gaming/property/SlotsInfo/v1.01/SlotsInfoService/DoLeisurePointsRedemption", ReplyAction = "http://casino.example/schemas/GamingSchemas/gaming/property/SlotsInfo/v1.01/SlotsInfoService/DoLeisurePointsRedemptionResponse")]
        System.Threading.Tasks.Task<LeisurePointsRedemptionResponse> DoLeisurePointsRedemptionAsync(LeisurePointsRedemptionRequest reqst);
        
        [System.ServiceModel.OperationContractAttribute(Action = "http://casino.example/schemas/GamingSchemas/gaming/property/SlotsInfo/v1.01/SlotsInfoService/GetOutletList", ReplyAction = "http://casino.example/schemas/GamingSchemas/gaming/property/SlotsInfo/v1.01/SlotsInfoService/GetOutletListResponse")]
        OutputsListResponse GetOutletList();
        
        [System.ServiceModel.OperationContractAttribute(Action = "http://casino.example/schemas/GamingSchemas/gaming/property/SlotsInfo/v1.01/SlotsInfoService/GetOutletList", ReplyAction = "http://casino.example/schemas/GamingSchemas/gaming/property/SlotsInfo/v1.01/SlotsInfoService/GetOutletListResponse")]
        System.Threading.Tasks.Task<OutputsListResponse> GetOutletListAsync();
        
        [System.ServiceModel.OperationContractAttribute(Action = "http://casino.example/schemas/GamingSchemas/gaming/property/SlotsInfo/v1.01/SlotsInfoService/GetPlayerVisits", ReplyAction = "http://casino.example/schemas/GamingSchemas/gaming/property/SlotsInfo/v1.01/SlotsInfoService/GetPlayerVisitsResponse")]
        PlayerVisitsResponse GetPlayerVisits(PlayerVisitsRequest reqst);
        
        [System.ServiceModel.OperationContractAttribute(Action = "http://casino.example/schemas/GamingSchemas/gaming/property/SlotsInfo/v1.01/SlotsInfoService/GetPlayerVisits", ReplyAction = "http://casino.example/schemas/GamingSchemas/gaming/property/SlotsInfo/v1.01/SlotsInfoService/GetPlayerVisitsResponse")]
        System.Threading.Tasks.Task<PlayerVisitsResponse> GetPlayerVisitsAsync(PlayerVisitsRequest reqst);
        
        [System.ServiceModel.OperationContractAttribute(Action = "http://casino.example/schemas/GamingSchemas/gaming/property/SlotsInfo/v1.01/SlotsInfoService/GetPlayerSpecialDates", ReplyAction = "http://casino.example/schemas/GamingSchemas/gaming/property/SlotsInfo/v1.01/SlotsInfoService/GetPlayerSpecialDatesResponse")]
        PlayerSpecialDatesResponse GetPlayerSpecialDates(string acctNo);
        
        [System.ServiceModel.OperationContractAttribute(Action = "http://casino.example/schemas/GamingSchemas/gaming/property/SlotsInfo/v1.01/SlotsInfoService/GetPlayerSpecialDates", ReplyAction = "http://casino.example/schemas/GamingSchemas/gaming/property/SlotsInfo/v1.01/SlotsInfoService/GetPlayerSpecialDatesResponse")]
        System.Threading.Tasks.Task<PlayerSpecialDatesResponse> GetPlayerSpecialDatesAsync(string acctNo);
    }
}
