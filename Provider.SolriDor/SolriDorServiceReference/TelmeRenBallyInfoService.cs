namespace Provider.SolriDor.SolriDorServiceReference {
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(Namespace="http://www.TelmeRen.com.schemas/TelmeRen/Bally/Info/v1.1", ConfigurationName="SolriDorServiceReference.TelmeRenBallyInfoService")]
    public interface TelmeRenBallyInfoService {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.TelmeRen.com.schemas/TelmeRen/Bally/Info/v1.1/TelmeRenBallyInfoService/TestCon" +
            "nection", ReplyAction="http://www.TelmeRen.com.schemas/TelmeRen/Bally/Info/v1.1/TelmeRenBallyInfoService/TestCon" +
            "nectionResponse")]
        void TestConnection();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.TelmeRen.com.schemas/TelmeRen/Bally/Info/v1.1/TelmeRenBallyInfoService/TestCon" +
            "nection", ReplyAction="http://www.TelmeRen.com.schemas/TelmeRen/Bally/Info/v1.1/TelmeRenBallyInfoService/TestCon" +
            "nectionResponse")]
        System.Threading.Tasks.Task TestConnectionAsync();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.TelmeRen.com.schemas/TelmeRen/Bally/Info/v1.1/TelmeRenBallyInfoService/GetPlay" +
            "erId", ReplyAction="http://www.TelmeRen.com.schemas/TelmeRen/Bally/Info/v1.1/TelmeRenBallyInfoService/GetPlay" +
            "erIdResponse")]
        GetAccountResponse GetPlayerId(string cardNo);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.TelmeRen.com.schemas/TelmeRen/Bally/Info/v1.1/TelmeRenBallyInfoService/GetPlay" +
            "erId", ReplyAction="http://www.TelmeRen.com.schemas/TelmeRen/Bally/Info/v1.1/TelmeRenBallyInfoService/GetPlay" +
            "erIdResponse")]
        System.Threading.Tasks.Task<GetAccountResponse> GetPlayerIdAsync(string cardNo);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.TelmeRen.com.schemas/TelmeRen/Bally/Info/v1.1/TelmeRenBallyInfoService/GetPlay" +
            "erPermissions", ReplyAction="http://www.TelmeRen.com.schemas/TelmeRen/Bally/Info/v1.1/TelmeRenBallyInfoService/GetPlay" +
            "erPermissionsResponse")]
        GetPlayerPermissionResponse GetPlayerPermissions(string acctNo);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.TelmeRen.com.schemas/TelmeRen/Bally/Info/v1.1/TelmeRenBallyInfoService/GetPlay" +
            "erPermissions", ReplyAction="http://www.TelmeRen.com.schemas/TelmeRen/Bally/Info/v1.1/TelmeRenBallyInfoService/GetPlay" +
            "erPermissionsResponse")]
        System.Threading.Tasks.Task<GetPlayerPermissionResponse> GetPlayerPermissionsAsync(string acctNo);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.TelmeRen.com.schemas/TelmeRen/Bally/Info/v1.1/TelmeRenBallyInfoService/GetPlay" +
            "erPlayInfo", ReplyAction="http://www.TelmeRen.com.schemas/TelmeRen/Bally/Info/v1.1/TelmeRenBallyInfoService/GetPlay" +
            "erPlayInfoResponse")]
        GetPlayerPlayResponse GetPlayerPlayInfo(GetPlayerPlayRequest reqst);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.TelmeRen.com.schemas/TelmeRen/Bally/Info/v1.1/TelmeRenBallyInfoService/GetPlay" +
            "erPlayInfo", ReplyAction="http://www.TelmeRen.com.schemas/TelmeRen/Bally/Info/v1.1/TelmeRenBallyInfoService/GetPlay" +
            "erPlayInfoResponse")]
        System.Threading.Tasks.Task<GetPlayerPlayResponse> GetPlayerPlayInfoAsync(GetPlayerPlayRequest reqst);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.TelmeRen.com.schemas/TelmeRen/Bally/Info/v1.1/TelmeRenBallyInfoService/GetPlay" +
            "erActiveCards", ReplyAction="http://www.TelmeRen.com.schemas/TelmeRen/Bally/Info/v1.1/TelmeRenBallyInfoService/GetPlay" +
            "erActiveCardsResponse")]
        GetActiveCardsResponse GetPlayerActiveCards(string acctNo);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.TelmeRen.com.schemas/TelmeRen/Bally/Info/v1.1/TelmeRenBallyInfoService/GetPlay" +
            "erActiveCards", ReplyAction="http://www.TelmeRen.com.schemas/TelmeRen/Bally/Info/v1.1/TelmeRenBallyInfoService/GetPlay" +
            "erActiveCardsResponse")]
        System.Threading.Tasks.Task<GetActiveCardsResponse> GetPlayerActiveCardsAsync(string acctNo);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.TelmeRen.com.schemas/TelmeRen/Bally/Info/v1.1/TelmeRenBallyInfoService/GetPlay" +
            "erVisits", ReplyAction="http://www.TelmeRen.com.schemas/TelmeRen/Bally/Info/v1.1/TelmeRenBallyInfoService/GetPlay" +
            "erVisitsResponse")]
        PlayerVisitsResponse GetPlayerVisits(PlayerVisitRequest reqst);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.TelmeRen.com.schemas/TelmeRen/Bally/Info/v1.1/TelmeRenBallyInfoService/GetPlay" +
            "erVisits", ReplyAction="http://www.TelmeRen.com.schemas/TelmeRen/Bally/Info/v1.1/TelmeRenBallyInfoService/GetPlay" +
            "erVisitsResponse")]
        System.Threading.Tasks.Task<PlayerVisitsResponse> GetPlayerVisitsAsync(PlayerVisitRequest reqst);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.TelmeRen.com.schemas/TelmeRen/Bally/Info/v1.1/TelmeRenBallyInfoService/GetJack" +
            "potPayouts", ReplyAction="http://www.TelmeRen.com.schemas/TelmeRen/Bally/Info/v1.1/TelmeRenBallyInfoService/GetJack" +
            "potPayoutsResponse")]
        GetJackpotPayoutResponse GetJackpotPayouts(GetJackpotPayoutRequest reqst);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.TelmeRen.com.schemas/TelmeRen/Bally/Info/v1.1/TelmeRenBallyInfoService/GetJack" +
            "potPayouts", ReplyAction="http://www.TelmeRen.com.schemas/TelmeRen/Bally/Info/v1.1/TelmeRenBallyInfoService/GetJack" +
            "potPayoutsResponse")]
        System.Threading.Tasks.Task<GetJackpotPayoutResponse> GetJackpotPayoutsAsync(GetJackpotPayoutRequest reqst);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.TelmeRen.com.schemas/TelmeRen/Bally/Info/v1.1/TelmeRenBallyInfoService/GetPlay" +
            "erSpecialDates", ReplyAction="http://www.TelmeRen.com.schemas/TelmeRen/Bally/Info/v1.1/TelmeRenBallyInfoService/GetPlay" +
            "erSpecialDatesResponse")]
        PlayerSpecialDatesResponse GetPlayerSpecialDates(string acctNo);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.TelmeRen.com.schemas/TelmeRen/Bally/Info/v1.1/TelmeRenBallyInfoService/GetPlay" +
            "erSpecialDates", ReplyAction="http://www.TelmeRen.com.schemas/TelmeRen/Bally/Info/v1.1/TelmeRenBallyInfoService/GetPlay" +
            "erSpecialDatesResponse")]
        System.Threading.Tasks.Task<PlayerSpecialDatesResponse> GetPlayerSpecialDatesAsync(string acctNo);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.TelmeRen.com.schemas/TelmeRen/Bally/Info/v1.1/TelmeRenBallyInfoService/GetPoin" +
            "tsBalances", ReplyAction="http://www.TelmeRen.com.schemas/TelmeRen/Bally/Info/v1.1/TelmeRenBallyInfoService/GetPoin" +
            "tsBalancesResponse")]
        GetPointsBalanceResponse GetPointsBalances(string acctNo);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.TelmeRen.com.schemas/TelmeRen/Bally/Info/v1.1/TelmeRenBallyInfoService/GetPoin" +
            "tsBalances", ReplyAction="http://www.TelmeRen.com.schemas/TelmeRen/Bally/Info/v1.1/TelmeRenBallyInfoService/GetPoin" +
            "tsBalancesResponse")]
        System.Threading.Tasks.Task<GetPointsBalanceResponse> GetPointsBalancesAsync(string acctNo);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.TelmeRen.com.schemas/TelmeRen/Bally/Info/v1.1/TelmeRenBallyInfoService/GetPlay" +
            "erVisitDetail", ReplyAction="http://www.TelmeRen.com.schemas/TelmeRen/Bally/Info/v1.1/TelmeRenBallyInfoService/GetPlay" +
            "erVisitDetailResponse")]
        GetPlayerVisitResponse GetPlayerVisitDetail(PlayerVisitRequest reqst);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.TelmeRen.com.schemas/TelmeRen/Bally/Info/v1.1/TelmeRenBallyInfoService/GetPlay" +
            "erVisitDetail", ReplyAction="http://www.TelmeRen.com.schemas/TelmeRen/Bally/Info/v1.1/TelmeRenBallyInfoService/GetPlay" +
            "erVisitDetailResponse")]
        System.Threading.Tasks.Task<GetPlayerVisitResponse> GetPlayerVisitDetailAsync(PlayerVisitRequest reqst);
    }
}
