/*
 * Wraps every call the desktop client makes to the web service in one HttpClient with its own
 * cookie jar, so cookies set during LoginAsync go out automatically on every later request. Each
 * URL is built by prefixing _baseUrl, which SetBaseUrl can change. JSON passes through
 * PostJsonAsync, ReadJsonAsync and GetJsonAsync, which share one options object. Each request
 * method catches its own failures and turns them into false, null, an empty list or a result
 * object with Success = false and a message. The four OID submission methods first check
 * OidSubmissionManufacturerPolicy, so a blocked manufacturer never reaches the network.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using BRIRETO.Models;
using OjX.Core.Models;
using OjX.Core.Services;

namespace BRIRETO.Services;

/// <summary>
/// API 통신 서비스 구현
/// </summary>
public class ApiService : IApiService
{
    /// <summary>
    /// One client for the service's whole lifetime. Its handler and cookie jar are fixed in the
    /// constructor, and its 30-second timeout applies to every request below.
    /// </summary>
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Holds the cookies set by the login page GET, the login POST and later responses, and sends
    /// them back on each following request through the same handler.
    /// </summary>
    private readonly CookieContainer _cookieContainer;
    /// <summary>
    /// Prefix for every request URL. SetBaseUrl keeps it free of a trailing slash, so appending
    /// "/api/..." gives exactly one slash.
    /// </summary>
    private string _baseUrl;
    
    /// <summary>
    /// Used until SetBaseUrl replaces it.
    /// </summary>
    private const string DEFAULT_BASE_URL = "https://printer-portal.example";
    
    // API 응답은 대소문자를 가리지 않고 역직렬화한다.
    private static readonly JsonSerializerOptions ApiJsonOptions = new JsonSerializerOptions
    {
        PropertyNameCaseInsensitive = true
    };
    
    /// <summary>
    /// 간편로그인 - Email 없이 simpleLoginId + simplePassword로 로그인
    /// </summary>
    public async Task<LoginResponse?> SimpleLoginAsync(string simpleLoginId, string simplePassword)
    {
        try
        {
            // The anonymous object is serialized under its declared PascalCase names, giving
            // {"SimpleLoginId":...,"SimplePassword":...}, because the shared options set no naming
            // policy.
            var loginRequest = new
            {
                SimpleLoginId = simpleLoginId,
                SimplePassword = simplePassword
            };
            
            var response = await PostJsonAsync(_baseUrl + "/api/account/simple-login", loginRequest);
            // The body is read even on an error status. A body that is not valid JSON makes this
            // throw, and the last catch reports the parser's message.
            var loginResult = await ReadJsonAsync<LoginResponse>(response.Content);
            
            // Any parsed reply is returned as it is, whatever the status code, so the server's own
            // Success and Message reach the caller. Only a literal JSON null falls through.
            if (loginResult is not null)
            {
                return loginResult;
            }

            // Reached only when the body deserialized to null. A success status is reported as an
            // unreadable reply, and any other status as wrong sign-in details.
            return new LoginResponse
            {
                Success = false,
                Message = response.IsSuccessStatusCode
                    ? "간편로그인 응답을 확인할 수 없습니다."
                    : "간편로그인 정보가 올바르지 않습니다."
            };
        }
        catch (HttpRequestException ex)
        {
            // Thrown when the host cannot be reached or the connection fails. ex.Message is kept
            // so the user sees the transport reason.
            return new LoginResponse 
            { 
                Success = false, 
                Message = $"서버 연결 실패: {ex.Message}\n\nBRIRETOWeb 서버가 실행 중인지 확인하세요."
            };
        }
        catch (TaskCanceledException)
        {
            // HttpClient reports its 30-second Timeout as TaskCanceledException, so this branch is
            // the timeout case.
            return new LoginResponse 
            { 
                Success = false, 
                Message = "요청 시간 초과: 서버가 응답하지 않습니다."
            };
        }
        catch (Exception ex)
        {
            // Every other exception, JSON read errors included, becomes a failed response instead
            // of propagating to the caller.
            return new LoginResponse { Success = false, Message = $"오류 발생: {ex.Message}" };
        }
    }
    
    
    /// <summary>
    /// 관리자 로그인 (Email + Password 방식)
    /// </summary>
    public async Task<LoginResponse?> LoginAsync(string email, string password)
    {
        // Two-step form sign-in: a GET of the login page supplies the antiforgery token, then a
        // form POST answers with a redirect on success. GetCurrentMemberInfoAsync then fills in
        // the member details.
        try
        {
            // 1. 먼저 로그인 페이지 GET 요청으로 CSRF 토큰 가져오기
            var loginPageUrl = _baseUrl + "/Account/Login";
            // The cookies in this response go into _cookieContainer and are sent back with the
            // POST, alongside the token taken from the HTML.
            var getResponse = await _httpClient.GetAsync(loginPageUrl);
            
            // When the page itself cannot be loaded, nothing is posted and the user is shown the
            // status code.
            if (!getResponse.IsSuccessStatusCode)
            {
                var errorContent = await getResponse.Content.ReadAsStringAsync();
                return new LoginResponse 
                { 
                    Success = false, 
                    Message = $"서버에 연결할 수 없습니다.\n\n상태 코드: {getResponse.StatusCode}\n\nBRIRETOWeb 서버가 실행 중인지 확인하세요."
                };
            }
            
            // HTML에서 CSRF 토큰 추출
            var pageContent = await getResponse.Content.ReadAsStringAsync();
            // Stays null when the page has no matching hidden input, and the POST is then sent
            // without a token.
            string? csrfToken = null;
            
            // <input ... value="TOKEN">에서 추출 (속성 순서가 다를 수 있으니 name으로 먼저 찾고 value 추출)
            var tokenMatch = System.Text.RegularExpressions.Regex.Match(
                pageContent, 
                @"<input[^>]*name=""__RequestVerificationToken""[^>]*value=""([^""]+)"""
            );
            
            // The pattern matches only when name comes before value inside the same input tag.
            // Groups[1] is the text between the value quotes, without the quotes.
            if (tokenMatch.Success)
            {
                csrfToken = tokenMatch.Groups[1].Value;
            }
            
            // 2. CSRF 토큰과 함께 POST 요청
            var formData = new List<KeyValuePair<string, string>>
            {
                new("Input.Email", email),
                new("Input.Password", password),
                new("Input.RememberMe", "true")
            };
            
            // The field is appended only when a token was found, so a missing token never produces
            // an empty field.
            if (!string.IsNullOrEmpty(csrfToken))
            {
                formData.Add(new KeyValuePair<string, string>("__RequestVerificationToken", csrfToken));
            }
            
            // Encoded as application/x-www-form-urlencoded, with field names matching the Input.*
            // names the login form posts.
            var formContent = new FormUrlEncodedContent(formData);
            
            // With auto-redirect off, a successful sign-in arrives as the 301/302 itself, or as a
            // Location containing /Dashboard. Its auth cookie is already in _cookieContainer
            // before the member lookup below runs.
            var response = await _httpClient.PostAsync(loginPageUrl, formContent);
            
            // A 400 is treated as a rejected form submission, and the missing or stale token is
            // named as the likely cause.
            if (response.StatusCode == System.Net.HttpStatusCode.BadRequest)
            {
                var errorContent = await response.Content.ReadAsStringAsync();
                return new LoginResponse 
                { 
                    Success = false, 
                    Message = "로그인 요청이 거부되었습니다.\n\nCSRF 토큰 문제일 수 있습니다."
                };
            }
            
            // 로그인 성공 시 대시보드로 리다이렉트 (302/301)
            if (response.StatusCode == System.Net.HttpStatusCode.Found || 
                response.StatusCode == System.Net.HttpStatusCode.MovedPermanently ||
                response.Headers.Location?.ToString().Contains("/Dashboard") == true)
            {
                // 로그인 성공 - 회원 정보 조회
                var memberInfo = await GetCurrentMemberInfoAsync();
                
                // memberInfo is null when the current-member call fails or reports a non-positive
                // MemberId. The server then never confirmed a signed-in member, so the login fails,
                // carrying only the email the user typed.
                if (memberInfo != null)
                {
                    return memberInfo;
                }
                else
                {
                    // 회원 정보 조회 실패 시 로그인 실패
                    return new LoginResponse 
                    { 
                        Success = false, 
                        Message = "로그인을 확인할 수 없습니다.\n\n회원 정보를 조회하지 못했습니다. 다시 시도해주세요.",
                        Email = email
                    };
                }
            }
            
            // 로그인 페이지로 돌아옴
            if (response.StatusCode == System.Net.HttpStatusCode.OK)
            {
                // A 200 means the server showed the login page again instead of redirecting, so
                // the HTML is searched for known error phrases.
                var content = await response.Content.ReadAsStringAsync();
                
                // 로그인 실패 메시지 확인
                string errorMessage = "이메일 또는 비밀번호가 올바르지 않습니다.";
                // The first match wins: a page with the deactivated-account text reports that even
                // if it also has the generic text. A page with none of the phrases keeps the
                // default credential message.
                if (content.Contains("비활성화된 계정"))
                    errorMessage = "비활성화된 계정입니다.";
                else if (content.Contains("승인이 필요"))
                    errorMessage = "관리자 승인 대기 중입니다.";
                else if (content.Contains("올바르지 않습니다"))
                    errorMessage = "이메일 또는 비밀번호가 올바르지 않습니다.";
                
                return new LoginResponse 
                { 
                    Success = false, 
                    Message = errorMessage
                };
            }
            
            // Any other status falls through to here and shows its enum name, e.g. a 500 gives
            // "로그인 실패: InternalServerError".
            return new LoginResponse 
            { 
                Success = false, 
                Message = $"로그인 실패: {response.StatusCode}"
            };
        }
        catch (HttpRequestException ex)
        {
            return new LoginResponse 
            { 
                Success = false, 
                Message = $"서버 연결 실패: {ex.Message}\n\nBRIRETOWeb 서버가 실행 중인지 확인하세요."
            };
        }
        catch (TaskCanceledException)
        {
            return new LoginResponse 
            { 
                Success = false, 
                Message = "요청 시간 초과: 서버가 응답하지 않습니다."
            };
        }
        catch (Exception ex)
        {
            return new LoginResponse { Success = false, Message = $"오류 발생: {ex.Message}" };
        }
    }
    
    /// <summary>
    /// 현재 로그인한 회원 정보 조회
    /// </summary>
    private async Task<LoginResponse?> GetCurrentMemberInfoAsync()
    {
        // Returns null on every failure path so LoginAsync can report the login as unconfirmed.
        // A LoginResponse is built only for a member with a positive id.
        try
        {
            // This call carries the cookies that the login POST stored in _cookieContainer.
            var response = await _httpClient.GetAsync(_baseUrl + "/api/account/current");
            
            if (response.IsSuccessStatusCode)
            {
                var content = await response.Content.ReadAsStringAsync();
                
                var memberData = JsonSerializer.Deserialize<CurrentMemberDto>(content, ApiJsonOptions);
                
                if (memberData != null)
                {
                    // MemberId가 0이면 실패로 처리
                    if (memberData.MemberId <= 0)
                    {
                        // A reply whose MemberId is 0 or less counts as no member and gives null,
                        // which makes LoginAsync report a failed login.
                        return null;
                    }
                    
                    // Copies the member fields one to one, except that the DTO's IsActive becomes
                    // IsSubscriptionActive.
                    return new LoginResponse
                    {
                        Success = true,
                        Message = "로그인 성공",
                        MemberId = memberData.MemberId,
                        MemberName = memberData.MemberName,
                        Email = memberData.Email,
                        CurrentPrinterCount = memberData.CurrentPrinterCount,
                        MaxPrinters = memberData.MaxPrinters,
                        Role = memberData.Role,
                        IsSubscriptionActive = memberData.IsActive
                    };
                }
            }
            else
            {
                var errorContent = await response.Content.ReadAsStringAsync();
            }
            
            return null;
        }
        catch (Exception ex)
        {
            return null;
        }
    }
    
    /// <summary>
    /// Builds the single handler and client pair used by all requests. The cookie container must be
    /// attached here, because a handler's settings cannot change once it has sent a request.
    /// </summary>
    public ApiService()
    {
        _cookieContainer = new CookieContainer();
        
        // AllowAutoRedirect is off so LoginAsync sees the 301/302 from the login POST directly,
        // not the page it points to. Every other call also receives redirects as plain responses.
        var handler = new HttpClientHandler
        {
            CookieContainer = _cookieContainer,
            UseCookies = true,
            AllowAutoRedirect = false  // 자동 리다이렉트 비활성화
        };
        
        // A request still running after 30 seconds is cancelled and reaches the callers' catch
        // blocks as TaskCanceledException.
        _httpClient = new HttpClient(handler)
        {
            Timeout = TimeSpan.FromSeconds(30)
        };
        _baseUrl = DEFAULT_BASE_URL;
    }
    
    /// <summary>
    /// Changes only _baseUrl: every request URL is absolute, and the client refuses property
    /// changes once it has sent a request, so the address can change at any time.
    /// </summary>
    public void SetBaseUrl(string baseUrl)
    {
        _baseUrl = baseUrl.TrimEnd('/');
    }
    
    public string GetBaseUrl() => _baseUrl;

    /// <summary>
    /// Deserializes the body with the shared case-insensitive options. A JSON null gives null,
    /// while an empty or malformed body throws.
    /// </summary>
    private Task<T?> ReadJsonAsync<T>(HttpContent content)
    {
        return content.ReadFromJsonAsync<T>(ApiJsonOptions);
    }

    /// <summary>
    /// GetFromJsonAsync throws HttpRequestException for a non-success status instead of returning
    /// null. That is why a 404 in SearchPrinterAsync ends in its catch.
    /// </summary>
    private Task<T?> GetJsonAsync<T>(string url)
    {
        return _httpClient.GetFromJsonAsync<T>(url, ApiJsonOptions);
    }

    /// <summary>
    /// Properties go out under their declared names, because the shared options set no naming
    /// policy. The body is sent as UTF-8 application/json.
    /// </summary>
    private Task<HttpResponseMessage> PostJsonAsync<T>(string url, T payload)
    {
        var json = JsonSerializer.Serialize(payload, ApiJsonOptions);
        var content = new StringContent(json, Encoding.UTF8, "application/json");
        return _httpClient.PostAsync(url, content);
    }

    /// <summary>
    /// 프린터 데이터 전송
    /// </summary>
    public async Task<bool> SendPrinterDataAsync(PrinterDataDto data)
    {
        // A single reading travels through the batch path. The endpoint comes from
        // CounterUploadRoutePolicy, given whether ClientSchemaVersion equals "v2" ignoring case
        // ("V2" counts, "v2.1" does not). The reading is wrapped in a one-element list.
        try
        {
            var endpoint = CounterUploadRoutePolicy.GetBatchPath(
                string.Equals(data.ClientSchemaVersion, "v2", StringComparison.OrdinalIgnoreCase),
                true);

            var response = await SendBatchPrinterDataToEndpointAsync(
                new List<PrinterDataDto> { data },
                endpoint,
                "단일");

            // Only the overall Success flag is returned. A batch that reports failure and a thrown
            // exception both give false.
            return response.Success;
        }
        catch (Exception ex)
        {
            return false;
        }
    }

    /// <summary>
    /// 배치 프린터 계수기 데이터 전송 (공용 업로드 API)
    /// </summary>
    public async Task<BatchUploadResult> SendBatchPrinterDataAsync(List<PrinterDataDto> dataList)
    {
        // Always uses the v1-compatible endpoint. The v2 route is used only through
        // SendV2BatchPrinterDataAsync.
        return await SendLegacyBatchPrinterDataAsync(dataList);
    }

    /// <summary>
    /// v1 호환 배치 프린터 계수기 데이터 전송 엔드포인트
    /// </summary>
    public async Task<BatchUploadResult> SendLegacyBatchPrinterDataAsync(List<PrinterDataDto> dataList)
    {
        // The relative paths here have no leading slash, because
        // SendBatchPrinterDataToEndpointAsync inserts one between _baseUrl and the path.
        return await SendBatchPrinterDataToEndpointAsync(
            dataList,
            "api/printers/data/legacy-batch",
            "레거시 일괄");
    }

    /// <summary>
    /// v2 배치 프린터 계수기 데이터 전송 엔드포인트
    /// </summary>
    public async Task<BatchUploadResult> SendV2BatchPrinterDataAsync(List<PrinterDataDto> dataList)
    {
        return await SendBatchPrinterDataToEndpointAsync(
            dataList,
            "api/v2/printers/data/batch",
            "v2 일괄");
    }

    /// <summary>
    /// Shared sender for the batch endpoints. On any failure every record in dataList counts as
    /// failed, e.g. three readings give FailedRecords = 3.
    /// </summary>
    private async Task<BatchUploadResult> SendBatchPrinterDataToEndpointAsync(
        List<PrinterDataDto> dataList,
        string relativePath,
        string label)
    {
        try
        {
            // Example: "api/v2/printers/data/batch" becomes _baseUrl +
            // "/api/v2/printers/data/batch".
            var url = _baseUrl + "/" + relativePath;
            var response = await PostJsonAsync(url, dataList);

            if (response.IsSuccessStatusCode)
            {
                // The server's body passes through CounterUploadService.NormalizeBatchResult
                // before conversion. A body that is not valid JSON throws and is reported by the
                // outer catch.
                var result = CounterUploadService.NormalizeBatchResult(
                    await ReadJsonAsync<BatchUploadResult>(response.Content));
                return ToBatchUploadResult(result);
            }
            else
            {
                var content = await response.Content.ReadAsStringAsync();
                try
                {
                    // The error body is first read as an ErrorResponse to get the server's
                    // message. When the message is missing, the status code name is used instead.
                    var errorResponse = JsonSerializer.Deserialize<ErrorResponse>(content, ApiJsonOptions);
                    return new BatchUploadResult
                    {
                        Success = false,
                        FailedRecords = dataList.Count,
                        Message = errorResponse?.Message ?? $"전송 실패: {response.StatusCode}"
                    };
                }
                catch
                {
                    // Reached when the error body is not JSON, such as an HTML error page.
                    return new BatchUploadResult
                    {
                        Success = false,
                        FailedRecords = dataList.Count,
                        Message = $"전송 실패: {response.StatusCode}"
                    };
                }
            }
        }
        catch (Exception ex)
        {
            // Covers transport errors, timeouts and unreadable success bodies alike, so every
            // record is marked failed.
            return new BatchUploadResult
            {
                Success = false,
                FailedRecords = dataList.Count,
                Message = $"오류 발생: {ex.Message}"
            };
        }
    }

    /// <summary>
    /// Returns the same instance when the normalized result already is a BatchUploadResult.
    /// Otherwise each counter and both rejection fields are copied into a new one.
    /// </summary>
    private static BatchUploadResult ToBatchUploadResult(CounterUploadBatchResult result)
    {
        if (result is BatchUploadResult existing)
        {
            return existing;
        }

        return new BatchUploadResult
        {
            Success = result.Success,
            Message = result.Message,
            TotalProcessed = result.TotalProcessed,
            NewRecords = result.NewRecords,
            UpdatedRecords = result.UpdatedRecords,
            RejectedRecords = result.RejectedRecords,
            FailedRecords = result.FailedRecords,
            RejectionReasons = result.RejectionReasons,
            RejectedPrinterIds = result.RejectedPrinterIds
        };
    }
    

    
    // ========================================
    // 프린터 계약 정보
    // ========================================
    
    /// <summary>
    /// 프린터 계약 정보 조회 (instanceId 우선, 없으면 시리얼 번호 + 사업장)
    /// </summary>
    public async Task<PrinterContractInfo?> GetPrinterContractAsync(string? instanceId = null, string? serialNumber = null, int? siteId = null)
    {
        // A printer is identified either by instanceId alone, or by serialNumber together with a
        // positive siteId. Without either, null is returned before any request is made, e.g.
        // serial "AB12" with siteId 0.
        try
        {
            if (string.IsNullOrWhiteSpace(instanceId) &&
                (string.IsNullOrWhiteSpace(serialNumber) || !siteId.HasValue || siteId.Value <= 0))
            {
                return null;
            }

            var url = _baseUrl + "/api/printers/contract?";
            var queryParts = new List<string>();
            // instanceId takes priority: when it is present, serialNumber and siteId are left out
            // of the query entirely.
            if (!string.IsNullOrWhiteSpace(instanceId))
            {
                queryParts.Add("instanceId=" + Uri.EscapeDataString(instanceId));
            }
            else
            {
                if (!string.IsNullOrWhiteSpace(serialNumber))
                {
                    queryParts.Add("serialNumber=" + Uri.EscapeDataString(serialNumber));
                }
                if (siteId.HasValue && siteId.Value > 0)
                {
                    queryParts.Add($"siteId={siteId.Value}");
                }
            }
            // The URL already ends in '?' and the parts are joined with '&', e.g.
            // "...contract?serialNumber=AB12&siteId=7".
            url += string.Join("&", queryParts);
            
            var response = await _httpClient.GetAsync(url);
            
            if (response.IsSuccessStatusCode)
            {
                var contractResponse = await ReadJsonAsync<ContractResponse>(response.Content);
                
                // Both HasContract = true and a non-null Contract are needed. Otherwise the
                // printer counts as having no contract and gets null, the same value used for
                // errors.
                if (contractResponse?.HasContract == true && contractResponse.Contract != null)
                {
                    // Null text fields become empty strings, and all other fields are copied as
                    // received.
                    return new PrinterContractInfo
                    {
                        ContractId = contractResponse.Contract.Id,
                        ContractName = contractResponse.Contract.ContractName ?? "",
                        ContractType = contractResponse.Contract.ContractType ?? "",
                        MonthlyBlackPages = contractResponse.Contract.MonthlyBlackPages,
                        MonthlyColorPages = contractResponse.Contract.MonthlyColorPages,
                        MonthlyFlatFee = contractResponse.Contract.MonthlyFlatFee,
                        FlatFeeDescription = contractResponse.Contract.FlatFeeDescription,
                        StartDate = contractResponse.Contract.StartDate,
                        EndDate = contractResponse.Contract.EndDate,
                        Status = contractResponse.Contract.Status ?? "",
                        BaseCount = contractResponse.Contract.BaseCount,
                        BillingStartDate = contractResponse.Contract.BillingStartDate,
                        UsedBlackPages = contractResponse.Contract.UsedBlackPages,
                        UsedColorPages = contractResponse.Contract.UsedColorPages
                    };
                }
                
                return null; // 계약 없음
            }
            else
            {
                return null;
            }
        }
        catch (Exception ex)
        {
            return null;
        }
    }
    
    /// <summary>OID 매핑 조회 (by manufacturer & model)</summary>
    public async Task<OidLookupResponse?> LookupOidsAsync(string manufacturer, string model)
    {
        try
        {
            // Blank inputs get a failed response without a request, so this method returns an
            // object on every path.
            if (string.IsNullOrWhiteSpace(manufacturer) || string.IsNullOrWhiteSpace(model))
            {
                return new OidLookupResponse { Success = false, Message = "제조사와 모델명이 필요합니다." };
            }

            // Both values are URL-escaped, e.g. a model "C 300" is sent as "C%20300".
            var url = $"{_baseUrl}/api/oid/lookup?manufacturer={Uri.EscapeDataString(manufacturer)}&model={Uri.EscapeDataString(model)}";
            var response = await _httpClient.GetAsync(url);
            if (response.IsSuccessStatusCode)
            {
                var result = await ReadJsonAsync<OidLookupResponse>(response.Content);
                return result ?? new OidLookupResponse { Success = false, Message = "OID 응답이 비어 있습니다." };
            }

            // Every non-success status, not just 404, is reported as a missing mapping.
            return new OidLookupResponse { Success = false, Message = "OID 매핑을 찾을 수 없습니다." };
        }
        catch (Exception ex)
        {
            return new OidLookupResponse { Success = false, Message = ex.Message };
        }
    }

    /// <summary>
    /// 프린터 OID 데이터를 TSV 형식으로 압축하여 제출합니다.
    /// </summary>
    public async Task<PrinterDataSubmitResponseDto?> SubmitPrinterOidDataAsTsvAsync(
        string manufacturer,
        string model,
        string serialNumber,
        string ipAddress,
        Dictionary<OidMappingInfo, string> snmpResults)
    {
        // The manufacturer policy is checked first. A blocked manufacturer gets a failed response
        // with the policy's message, and nothing is built or sent.
        try
        {
            if (!OidSubmissionManufacturerPolicy.CanSubmit(manufacturer))
            {
                return BuildUnsupportedManufacturerResponse(manufacturer);
            }

            // Only the compressed bytes from the returned pair are used. They are Base64-encoded
            // so they can travel as a text form field.
            var (_, compressedData) = PrinterOidTsvService.CreateTsvAndCompress(
                manufacturer,
                model,
                serialNumber,
                ipAddress,
                snmpResults);

            var compressedDataBase64 = Convert.ToBase64String(compressedData);

            // MultipartFormDataContent 사용 (멀티파트 폼 데이터)
            using (var form = new MultipartFormDataContent())
            {
                // manufacturer and model are sent as given, while a null serialNumber or ipAddress
                // becomes an empty string.
                form.Add(new StringContent(manufacturer), "manufacturer");
                form.Add(new StringContent(model), "model");
                form.Add(new StringContent(serialNumber ?? ""), "serialNumber");
                form.Add(new StringContent(ipAddress ?? ""), "ipAddress");
                form.Add(new StringContent(compressedDataBase64), "compressedTsvData");

                // Leaving the using block disposes the form, and with it each StringContent added
                // to it.
                var response = await _httpClient.PostAsync(_baseUrl + "/api/oid/submit", form);
                // Callers get null for an error status or an exception. The policy rejection above
                // returns a response object instead.
                if (response.IsSuccessStatusCode)
                {
                    var result = await ReadJsonAsync<PrinterDataSubmitResponseDto>(response.Content);
                    return result;
                }
                else
                {
                    var errorContent = await response.Content.ReadAsStringAsync();
                    return null;
                }
            }
        }
        catch (Exception ex)
        {
            return null;
        }
    }

    /// <summary>
    /// 프린터 데이터 제출
    /// </summary>
    public async Task<PrinterDataSubmitResponseDto?> SubmitPrinterDataAsync(
        PrinterDataSubmitRequestDto request)
    {
        try
        {
            // The manufacturer for the policy check is read from PrinterInfo. A null PrinterInfo
            // throws here and ends as null from the catch.
            var manufacturer = request.PrinterInfo.Manufacturer;
            if (!OidSubmissionManufacturerPolicy.CanSubmit(manufacturer))
            {
                return BuildUnsupportedManufacturerResponse(manufacturer);
            }

            var url = _baseUrl + "/api/oid/submit";
            // Uses the same endpoint as the TSV upload, but posts the whole request object as JSON
            // instead of multipart form fields.
            var response = await PostJsonAsync(url, request);

            if (response.IsSuccessStatusCode)
            {
                var result = await ReadJsonAsync<PrinterDataSubmitResponseDto>(response.Content);
                return result;
            }
            else
            {
                var errorContent = await response.Content.ReadAsStringAsync();
                return null;
            }
        }
        catch (Exception ex)
        {
            return null;
        }
    }

    /// <summary>
    /// OID 함수 목록 조회
    /// </summary>
    public async Task<List<OidFunctionDto>> GetOidFunctionsByCategoryAsync(string category)
    {
        try
        {
            // The category is escaped as a path segment, so a value containing '/' cannot split
            // the route.
            var url = _baseUrl + $"/api/OidFunctions/category/{Uri.EscapeDataString(category)}";
            var response = await _httpClient.GetAsync(url);

            if (response.IsSuccessStatusCode)
            {
                var result = await ReadJsonAsync<OidFunctionsResponse>(response.Content);
                // A reply with Success false, an error status and an exception all give an empty
                // list. An empty result therefore looks the same whether the call failed or the
                // category has no functions.
                if (result?.Success == true)
                {
                    return result.OidFunctions;
                }
            }

            return new List<OidFunctionDto>();
        }
        catch (Exception ex)
        {
            return new List<OidFunctionDto>();
        }
    }

    /// <summary>
    /// OID 함수 존재 여부 검증
    /// </summary>
    public async Task<bool> ValidateOidFunctionAsync(string functionName)
    {
        try
        {
            // The full function list is fetched again on every call.
            var functions = await GetOidFunctionsAsync();

            // The ordinal comparison is exact and case-sensitive, so "Abc" does not match "abc".
            // If the fetch failed, the list is empty and every name is reported invalid.
            var isValid = functions.Exists(f =>
                string.Equals(f.FunctionName, functionName, StringComparison.Ordinal));

            return isValid;
        }
        catch (Exception ex)
        {
            return false;
        }
    }

    /// <summary>
    /// 모든 OID 함수 목록 조회
    /// </summary>
    public async Task<List<OidFunctionDto>> GetOidFunctionsAsync()
    {
        try
        {
            var url = _baseUrl + "/api/OidFunctions";
            var response = await _httpClient.GetAsync(url);
            if (response.IsSuccessStatusCode)
            {
                var result = await ReadJsonAsync<OidFunctionsResponse>(response.Content);
                if (result?.Success == true)
                {
                    return result.OidFunctions;
                }
            }

            return new List<OidFunctionDto>();
        }
        catch (Exception ex)
        {
            return new List<OidFunctionDto>();
        }
    }

    /// <summary>
    /// Sends a web page capture through the same manufacturer gate as the OID uploads. Returns null
    /// on an error status or an exception.
    /// </summary>
    public async Task<PrinterDataSubmitResponseDto?> SubmitWebPageCaptureAsync(
        WebPageCaptureSubmitDto request)
    {
        try
        {
            var manufacturer = request.Manufacturer;
            if (!OidSubmissionManufacturerPolicy.CanSubmit(manufacturer))
            {
                return BuildUnsupportedManufacturerResponse(manufacturer);
            }

            var url = _baseUrl + "/api/oid/submit-capture";
            var response = await PostJsonAsync(url, request);

            if (response.IsSuccessStatusCode)
            {
                var result = await ReadJsonAsync<PrinterDataSubmitResponseDto>(response.Content);
                return result;
            }
            else
            {
                var errorContent = await response.Content.ReadAsStringAsync();
                return null;
            }
        }
        catch (Exception ex)
        {
            return null;
        }
    }

    /// <summary>
    /// OID 조회 + 웹페이지 캡쳐 복합 제출
    /// </summary>
    public async Task<PrinterDataSubmitResponseDto?> SubmitCombinedDataAsync(
        CombinedDataSubmitDto request)
    {
        // Same gate and null-on-failure behaviour as SubmitWebPageCaptureAsync, but posts to the
        // combined endpoint.
        try
        {
            var manufacturer = request.Manufacturer;
            if (!OidSubmissionManufacturerPolicy.CanSubmit(manufacturer))
            {
                return BuildUnsupportedManufacturerResponse(manufacturer);
            }

            var url = _baseUrl + "/api/oid/submit-combined";
            var response = await PostJsonAsync(url, request);

            if (response.IsSuccessStatusCode)
            {
                var result = await ReadJsonAsync<PrinterDataSubmitResponseDto>(response.Content);
                return result;
            }
            else
            {
                var errorContent = await response.Content.ReadAsStringAsync();
                return null;
            }
        }
        catch (Exception ex)
        {
            return null;
        }
    }

    /// <summary>
    /// All four submit methods use this, so the blocked-manufacturer text always comes from
    /// OidSubmissionManufacturerPolicy.BuildBlockedMessage.
    /// </summary>
    private static PrinterDataSubmitResponseDto BuildUnsupportedManufacturerResponse(string manufacturer)
    {
        return new PrinterDataSubmitResponseDto
        {
            Success = false,
            Message = OidSubmissionManufacturerPolicy.BuildBlockedMessage(manufacturer)
        };
    }

    // ========================================
    // 프린터 등록/검색 (입고 시 IT점검)
    // ========================================

    /// <summary>
    /// 새 프린터 등록 (입고 시)
    /// </summary>
    public async Task<RegisterPrinterResponse?> RegisterPrinterAsync(RegisterPrinterRequest request)
    {
        // A success status with a JSON null body is still reported as a successful registration.
        try
        {
            var response = await PostJsonAsync(_baseUrl + "/api/printers/register", request);

            if (response.IsSuccessStatusCode)
            {
                var result = await ReadJsonAsync<RegisterPrinterResponse>(response.Content);
                return result ?? new RegisterPrinterResponse { Success = true };
            }
            else
            {
                var errorContent = await response.Content.ReadAsStringAsync();
                // An error body that parses and has a non-blank Message passes that message
                // through. Anything else falls back to the status name, non-JSON bodies included,
                // e.g. "등록 실패: Conflict" for a 409.
                try
                {
                    var errorResult = JsonSerializer.Deserialize<RegisterPrinterResponse>(errorContent, ApiJsonOptions);
                    
                    if (!string.IsNullOrWhiteSpace(errorResult?.Message))
                    {
                        return new RegisterPrinterResponse 
                        { 
                            Success = false, 
                            Message = errorResult.Message 
                        };
                    }
                }
                catch { }
                
                return new RegisterPrinterResponse
                {
                    Success = false,
                    Message = $"등록 실패: {response.StatusCode}"
                };
            }
        }
        catch (Exception ex)
        {
            return new RegisterPrinterResponse
            {
                Success = false,
                Message = ex.Message
            };
        }
    }

    /// <summary>
    /// IP로 프린터 검색 (중복 체크)
    /// </summary>
    public async Task<PrinterSearchResponse?> SearchPrinterAsync(string ipAddress)
    {
        // Any error, a 404 or an unreadable body included, gives IsReachable = false, the same
        // result as a JSON null reply.
        try
        {
            var url = _baseUrl + "/api/printers/search?ip=" + Uri.EscapeDataString(ipAddress);
            var result = await GetJsonAsync<PrinterSearchResponse>(url);
            return result ?? new PrinterSearchResponse { IsReachable = false };
        }
        catch (Exception ex)
        {
            // 네트워크 오류 또는 JSON 파싱 오류
            // 서버 응답이 404에도 Exception이 발생할 수 있으므로 기본값 반환
            return new PrinterSearchResponse { IsReachable = false };
        }
    }

    /// <summary>
    /// IP로 프린터 검색 (별칭)
    /// </summary>
    public async Task<PrinterSearchResponse?> SearchPrinterByIpAsync(string ipAddress)
    {
        // Same behaviour as SearchPrinterAsync, under a name that states the search key.
        return await SearchPrinterAsync(ipAddress);
    }

    /// <summary>
    /// 시리얼 번호로 프린터 검색 (서버 등록 여부 확인)
    /// </summary>
    public async Task<PrinterSearchResponse?> SearchPrinterBySerialAsync(string serialNumber)
    {
        // The possible outcomes are: null for a blank serial, an unexpected status or an
        // exception; IsRegisteredOnServer = false for a 404; and the parsed reply on success.
        try
        {
            if (string.IsNullOrWhiteSpace(serialNumber))
                return null;

            var url = _baseUrl + "/api/printers/search?serial=" + Uri.EscapeDataString(serialNumber);
            var response = await _httpClient.GetAsync(url);

            // 404 is checked on its own so that an unknown serial is reported as not registered,
            // not as an error.
            if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
            {
                // 서버에서 404 (프린터 없음) - 정상 케이스
                return new PrinterSearchResponse { IsRegisteredOnServer = false };
            }

            if (response.IsSuccessStatusCode)
            {
                var result = await ReadJsonAsync<PrinterSearchResponse>(response.Content);
                return result;
            }

            return null;
        }
        catch (Exception ex)
        {
            return null;
        }
    }

    /// <summary>
    /// 시리얼으로 프린터 전체 검색 (다른 고객사에 등록되어 있는지 확인용)
    /// </summary>
    public async Task<PrintersBySerialResponse?> SearchPrintersBySerialAsync(string serialNumber, int memberId)
    {
        // memberId goes into the query string as given. A blank serial fails without a request,
        // and a success status with a JSON null body still counts as Success = true.
        try
        {
            if (string.IsNullOrWhiteSpace(serialNumber))
                return new PrintersBySerialResponse { Success = false };

            var url = $"{_baseUrl}/api/printers/search-by-serial?serial={Uri.EscapeDataString(serialNumber)}&memberId={memberId}";
            var response = await _httpClient.GetAsync(url);

            if (response.IsSuccessStatusCode)
            {
                var result = await ReadJsonAsync<PrintersBySerialResponse>(response.Content);
                return result ?? new PrintersBySerialResponse { Success = true };
            }

            return new PrintersBySerialResponse { Success = false };
        }
        catch (Exception ex)
        {
            return new PrintersBySerialResponse { Success = false };
        }
    }

    /// <summary>
    /// 프린터 위치(사업장/부서) 변경
    /// </summary>
    public async Task<RelocatePrinterResponse> RelocatePrinterAsync(int printerId, RelocatePrinterRequest request)
    {
        try
        {
            // printerId is written into the caller's request object so the body and the URL path
            // carry the same id. The caller's instance keeps that change afterwards.
            request.PrinterId = printerId;
            var url = $"{_baseUrl}/api/printers/{printerId}/relocate";
            var response = await PostJsonAsync(url, request);

            // A success status with a JSON null body counts as success. An error status reports
            // only its status name, e.g. "이동 실패: NotFound".
            if (response.IsSuccessStatusCode)
            {
                var result = await ReadJsonAsync<RelocatePrinterResponse>(response.Content);
                return result ?? new RelocatePrinterResponse { Success = true };
            }
            else
            {
                var errorContent = await response.Content.ReadAsStringAsync();
                return new RelocatePrinterResponse
                {
                    Success = false,
                    Message = $"이동 실패: {response.StatusCode}"
                };
            }
        }
        catch (Exception ex)
        {
            return new RelocatePrinterResponse
            {
                Success = false,
                Message = ex.Message
            };
        }
    }

    /// <summary>
    /// API 연결 테스트
    /// </summary>
    public async Task<bool> TestConnectionAsync()
    {
        // Only the status of /api/health counts. Any exception, the 30-second timeout included,
        // gives false.
        try
        {
            var response = await _httpClient.GetAsync(_baseUrl + "/api/health");
            return response.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }
    
    /// <summary>
    /// 사업장 목록 조회
    /// </summary>
    public async Task<List<SiteInfo>> GetSitesAsync(int memberId)
    {
        try
        {
            // Sites are fetched per member from a members route, unlike the department and
            // site-creation routes under api/printer.
            var url = $"{_baseUrl}/api/members/{memberId}/sites";
            var response = await _httpClient.GetAsync(url);
            
            if (response.IsSuccessStatusCode)
            {
                // An error status, a JSON null and an exception all give an empty list.
                return await ReadJsonAsync<List<SiteInfo>>(response.Content) ?? new List<SiteInfo>();
            }
            
            return new List<SiteInfo>();
        }
        catch (Exception ex)
        {
            return new List<SiteInfo>();
        }
    }
    
    /// <summary>
    /// 특정 사업장의 부서 목록 조회
    /// </summary>
    public async Task<List<DepartmentInfo>> GetDepartmentsAsync(int siteId)
    {
        try
        {
            // siteId goes into the path as given, so 0 or a negative id is still sent.
            var url = $"{_baseUrl}/api/printer/departments/{siteId}";
            var response = await _httpClient.GetAsync(url);
            
            if (response.IsSuccessStatusCode)
            {
                var result = await ReadJsonAsync<List<DepartmentInfo>>(response.Content);
                return result ?? new List<DepartmentInfo>();
            }
            else
            {
                var errorContent = await response.Content.ReadAsStringAsync();
                return new List<DepartmentInfo>();
            }
        }
        catch (Exception ex)
        {
            return new List<DepartmentInfo>();
        }
    }
    
    /// <summary>
    /// 사업장 생성
    /// </summary>
    public async Task<SiteInfo?> CreateSiteAsync(CreateSiteRequest request)
    {
        try
        {
            // A failure returns a SiteInfo named "Error" instead of null, so callers detect it by
            // that name. A success with a JSON null body gives a default SiteInfo.
            var response = await PostJsonAsync(_baseUrl + "/api/printer/sites", request);
            
            if (response.IsSuccessStatusCode)
            {
                return await ReadJsonAsync<SiteInfo>(response.Content) ?? new SiteInfo();
            }
            else
            {
                var errorContent = await response.Content.ReadAsStringAsync();
                return new SiteInfo { Name = "Error" };
            }
        }
        catch (Exception ex)
        {
            return new SiteInfo { Name = "Error" };
        }
    }
    
    /// <summary>
    /// 부서 생성
    /// </summary>
    public async Task<DepartmentInfo?> CreateDepartmentAsync(CreateDepartmentRequest request)
    {
        try
        {
            // Uses the same failure convention as CreateSiteAsync: a DepartmentInfo whose Name is
            // "Error", or a default DepartmentInfo for a JSON null body.
            var response = await PostJsonAsync(_baseUrl + "/api/printer/departments", request);
            
            if (response.IsSuccessStatusCode)
            {
                return await ReadJsonAsync<DepartmentInfo>(response.Content) ?? new DepartmentInfo();
            }
            else
            {
                var errorContent = await response.Content.ReadAsStringAsync();
                return new DepartmentInfo { Name = "Error" };
            }
        }
        catch (Exception ex)
        {
            return new DepartmentInfo { Name = "Error" };
        }
    }
}
