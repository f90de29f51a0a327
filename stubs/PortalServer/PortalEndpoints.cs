/*
 * The endpoints of the stand-in web service, as the desktop ApiService and the service's
 * PrinterApiService call them: form sign-in with a page token and a session cookie, the current
 * member, sign-in by id and PIN, OID lookup by manufacturer and model, the OID function catalogue,
 * OID and web capture submissions, contracts, sites and departments, printer registration, search
 * by IP or serial, relocation, and the two counter upload batches. Every handler works on the one
 * PortalData under its lock. Replies are JSON (camelCase, which the clients read ignoring case);
 * failures carry Success = false and a Message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace PortalServer
{
    /// <summary>
    /// Routes requests to handlers, most of which read or change the shared PortalData while
    /// holding its Sync lock. Form sign-in needs the login page first: the token it adds to
    /// FormTokens is removed by the matching POST, so each token works once. That POST, or a valid
    /// simple login, then maps a random session id to the member in Sessions and sets it as the
    /// cookie the current-member route reads. New sites, departments and printers get NextId, one
    /// above the highest id (3 and 7 give 8; none gives 1). Moving a printer to another site
    /// deactivates its old record, so UploadBatch then rejects rows for the old id.
    /// </summary>
    public static class PortalEndpoints
    {
        public const string SessionCookieName = "BRIRETOWeb.Session";
        private const string FormTokenName = "__RequestVerificationToken";

        public static void Map(WebApplication app, PortalData data)
        {
            app.MapGet("/api/health", () => Results.Ok(new { Success = true, Status = "Healthy" }));

            app.MapGet("/Account/Login", () => LoginPage(data, null));
            app.MapPost("/Account/Login", (Func<HttpContext, Task<IResult>>)(context => LoginAsync(context, data)));
            app.MapGet("/api/account/current", (HttpContext context) => CurrentMember(context, data));
            app.MapPost("/api/account/simple-login", (HttpContext context, SimpleLoginRequest request) => SimpleLogin(context, data, request));

            app.MapGet("/api/oid/lookup", (string? manufacturer, string? model) => LookupOids(data, manufacturer, model));
            app.MapGet("/api/OidFunctions", () => OidFunctions(data, null));
            app.MapGet("/api/OidFunctions/category/{category}", (string category) => OidFunctions(data, category));
            app.MapPost("/api/oid/submit", (Func<HttpContext, Task<IResult>>)(context => SubmitOidDataAsync(context, data)));
            app.MapPost("/api/oid/submit-capture", (OidSubmissionRequest request) => Submit(data, request.Manufacturer, request.Model, 0));
            app.MapPost("/api/oid/submit-combined", (OidSubmissionRequest request) => Submit(data, request.Manufacturer, request.Model, 0));

            app.MapGet("/api/printers/contract", (string? instanceId, string? serialNumber, int? siteId) => Contract(data, instanceId, serialNumber, siteId));
            app.MapGet("/api/members/{memberId:int}/sites", (int memberId) => Sites(data, memberId));
            app.MapGet("/api/printer/departments/{siteId:int}", (int siteId) => Departments(data, siteId));
            app.MapPost("/api/printer/sites", (CreateSiteRequest request) => CreateSite(data, request));
            app.MapPost("/api/printer/departments", (CreateDepartmentRequest request) => CreateDepartment(data, request));

            app.MapPost("/api/printers/register", (RegisterPrinterRequest request) => RegisterPrinter(data, request));
            app.MapGet("/api/printers/search", (string? ip, string? serial) => SearchPrinter(data, ip, serial));
            app.MapGet("/api/printers/search-by-serial", (string? serial, int? memberId) => SearchBySerial(data, serial));
            app.MapPost("/api/printers/{id:int}/relocate", (int id, RelocatePrinterRequest request) => RelocatePrinter(data, id, request));

            app.MapPost("/api/printers/data/legacy-batch", (List<UploadRow> rows) => UploadBatch(data, rows));
            app.MapPost("/api/v2/printers/data/batch", (List<UploadRow> rows) => UploadBatch(data, rows));
        }

        private static IResult Fail(int statusCode, string message)
        {
            return Results.Json(new { Success = false, Message = message }, statusCode: statusCode);
        }

        // ===== 로그인 =====

        /// <summary>
        /// The sign-in form with a fresh one-use page token; error is shown above the form.
        /// </summary>
        private static IResult LoginPage(PortalData data, string? error)
        {
            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
            lock (data.Sync)
            {
                data.FormTokens.Add(token);
            }

            var errorHtml = error == null ? "" : $"<p class=\"error\">{WebUtility.HtmlEncode(error)}</p>";
            var html =
                "<!DOCTYPE html>\n<html lang=\"ko\">\n<head><meta charset=\"utf-8\"><title>로그인 - BRIRETOWeb</title></head>\n<body>\n" +
                "<h1>BRIRETOWeb 로그인</h1>\n" + errorHtml + "\n" +
                "<form method=\"post\" action=\"/Account/Login\">\n" +
                $"<input name=\"{FormTokenName}\" type=\"hidden\" value=\"{token}\" />\n" +
                "<label>이메일 <input name=\"Input.Email\" type=\"email\" /></label>\n" +
                "<label>비밀번호 <input name=\"Input.Password\" type=\"password\" /></label>\n" +
                "<label><input name=\"Input.RememberMe\" type=\"checkbox\" value=\"true\" /> 로그인 유지</label>\n" +
                "<button type=\"submit\">로그인</button>\n</form>\n</body>\n</html>\n";
            return Results.Content(html, "text/html; charset=utf-8");
        }

        /// <summary>
        /// A missing or unknown page token gives 400. Wrong credentials show the form again (200)
        /// with the error text; right ones set the session cookie and redirect to /Dashboard.
        /// </summary>
        private static async Task<IResult> LoginAsync(HttpContext context, PortalData data)
        {
            if (!context.Request.HasFormContentType)
            {
                return Results.BadRequest();
            }

            var form = await context.Request.ReadFormAsync();
            string token = form[FormTokenName].ToString();
            string email = form["Input.Email"].ToString().Trim();
            string password = form["Input.Password"].ToString();

            MemberRecord? member;
            lock (data.Sync)
            {
                if (token.Length == 0 || !data.FormTokens.Remove(token))
                {
                    return Results.BadRequest();
                }

                member = data.Members.FirstOrDefault(m =>
                    string.Equals(m.Email, email, StringComparison.OrdinalIgnoreCase) && m.Password == password);
            }

            if (member == null)
            {
                return LoginPage(data, "이메일 또는 비밀번호가 올바르지 않습니다.");
            }

            StartSession(context, data, member);
            return Results.Redirect("/Dashboard");
        }

        private static string StartSession(HttpContext context, PortalData data, MemberRecord member)
        {
            var sessionId = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
            lock (data.Sync)
            {
                data.Sessions[sessionId] = member.Id;
            }

            context.Response.Cookies.Append(SessionCookieName, sessionId, new CookieOptions
            {
                HttpOnly = true,
                Secure = false,
                SameSite = SameSiteMode.Lax,
                Path = "/"
            });
            return sessionId;
        }

        private static IResult CurrentMember(HttpContext context, PortalData data)
        {
            lock (data.Sync)
            {
                var sessionId = context.Request.Cookies[SessionCookieName];
                if (sessionId == null || !data.Sessions.TryGetValue(sessionId, out var memberId) || data.FindMember(memberId) is not { } member)
                {
                    return Fail(StatusCodes.Status401Unauthorized, "로그인이 필요합니다.");
                }

                return Results.Ok(new
                {
                    MemberId = member.Id,
                    MemberName = member.Name,
                    Email = member.Email,
                    CurrentPrinterCount = PrinterCount(data, member.Id),
                    MaxPrinters = member.MaxPrinters,
                    Role = member.Role,
                    IsActive = member.IsSubscriptionActive
                });
            }
        }

        /// <summary>
        /// The id must be 8 digits and the PIN 6 digits, and both must match one member.
        /// </summary>
        private static IResult SimpleLogin(HttpContext context, PortalData data, SimpleLoginRequest request)
        {
            var loginId = request.SimpleLoginId?.Trim() ?? "";
            var pin = request.SimplePassword?.Trim() ?? "";
            if (loginId.Length != 8 || !loginId.All(char.IsAsciiDigit) || pin.Length != 6 || !pin.All(char.IsAsciiDigit))
            {
                return Fail(StatusCodes.Status400BadRequest, "간편로그인 ID는 8자리, PIN은 6자리 숫자입니다.");
            }

            MemberRecord? member;
            int printerCount;
            lock (data.Sync)
            {
                member = data.Members.FirstOrDefault(m => m.SimpleLoginId == loginId && m.SimplePin == pin);
                printerCount = member == null ? 0 : PrinterCount(data, member.Id);
            }

            if (member == null)
            {
                return Fail(StatusCodes.Status401Unauthorized, "간편로그인 정보가 올바르지 않습니다.");
            }

            var token = StartSession(context, data, member);
            return Results.Ok(new
            {
                Success = true,
                Message = "로그인 성공",
                MemberId = member.Id,
                MemberName = member.Name,
                Email = member.Email,
                Token = token,
                CurrentPrinterCount = printerCount,
                MaxPrinters = member.MaxPrinters,
                Role = member.Role,
                IsSubscriptionActive = member.IsSubscriptionActive
            });
        }

        private static int PrinterCount(PortalData data, int memberId)
        {
            return data.LivePrinters().Count(p => p.MemberId == memberId && p.IsActive);
        }

        // ===== OID =====

        /// <summary>
        /// Manufacturer and model must both match, ignoring case and surrounding spaces.
        /// </summary>
        private static IResult LookupOids(PortalData data, string? manufacturer, string? model)
        {
            if (string.IsNullOrWhiteSpace(manufacturer) || string.IsNullOrWhiteSpace(model))
            {
                return Fail(StatusCodes.Status400BadRequest, "제조사와 모델명이 필요합니다.");
            }

            lock (data.Sync)
            {
                var found = data.OidModels.FirstOrDefault(m =>
                    string.Equals(m.Manufacturer.Trim(), manufacturer.Trim(), StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(m.Model.Trim(), model.Trim(), StringComparison.OrdinalIgnoreCase));
                if (found == null)
                {
                    return Fail(StatusCodes.Status404NotFound, $"OID 매핑이 없습니다: {manufacturer} {model}");
                }

                return Results.Ok(new
                {
                    Success = true,
                    Message = $"{found.OidMappings.Count}개 매핑",
                    MatchType = "Exact",
                    OidMappings = found.OidMappings,
                    TonerCalculation = found.TonerCalculation,
                    CounterFormula = found.CounterFormula
                });
            }
        }

        /// <summary>
        /// The whole catalogue, or the functions of one category (ignoring case).
        /// </summary>
        private static IResult OidFunctions(PortalData data, string? category)
        {
            lock (data.Sync)
            {
                var functions = data.OidFunctions
                    .Where(f => category == null || string.Equals(f.Category, category, StringComparison.OrdinalIgnoreCase))
                    .ToList();
                return Results.Ok(new { Success = true, OidFunctions = functions });
            }
        }

        /// <summary>
        /// /api/oid/submit takes the TSV upload as a multipart form or the matching result as JSON.
        /// </summary>
        private static async Task<IResult> SubmitOidDataAsync(HttpContext context, PortalData data)
        {
            if (context.Request.HasFormContentType)
            {
                var form = await context.Request.ReadFormAsync();
                return Submit(data, form["manufacturer"].ToString(), form["model"].ToString(), 0);
            }

            var request = await context.Request.ReadFromJsonAsync<OidSubmissionRequest>();
            return Submit(data, request?.PrinterInfo?.Manufacturer, request?.PrinterInfo?.Model, request?.Mappings?.Count ?? 0);
        }

        /// <summary>
        /// A submission is kept for review: it is numbered, and no mapping is registered by it.
        /// </summary>
        private static IResult Submit(PortalData data, string? manufacturer, string? model, int matchedCount)
        {
            if (string.IsNullOrWhiteSpace(manufacturer) || string.IsNullOrWhiteSpace(model))
            {
                return Fail(StatusCodes.Status400BadRequest, "제조사와 모델명이 필요합니다.");
            }

            int submissionId;
            lock (data.Sync)
            {
                submissionId = ++data.SubmissionCount;
            }

            return Results.Ok(new
            {
                Success = true,
                OidRegistered = false,
                MatchedCount = matchedCount,
                SubmissionId = submissionId,
                Message = $"제출되었습니다 (접수번호 {submissionId}). 관리자 검토 후 반영됩니다."
            });
        }

        // ===== 계약 =====

        /// <summary>
        /// The printer is found by InstanceId, else by serial number within the site. An unknown
        /// printer gives 404; a printer without an active contract HasContract = false.
        /// </summary>
        private static IResult Contract(PortalData data, string? instanceId, string? serialNumber, int? siteId)
        {
            lock (data.Sync)
            {
                PrinterRecord? printer;
                if (!string.IsNullOrWhiteSpace(instanceId))
                {
                    printer = data.LivePrinters().FirstOrDefault(p =>
                        string.Equals(p.InstanceId, instanceId, StringComparison.OrdinalIgnoreCase));
                }
                else if (!string.IsNullOrWhiteSpace(serialNumber) && siteId.HasValue)
                {
                    printer = data.LivePrinters().FirstOrDefault(p =>
                        p.SiteId == siteId.Value &&
                        string.Equals(p.SerialNumber, serialNumber, StringComparison.OrdinalIgnoreCase));
                }
                else
                {
                    return Fail(StatusCodes.Status400BadRequest, "instanceId 또는 serialNumber와 siteId가 필요합니다.");
                }

                if (printer == null)
                {
                    return Fail(StatusCodes.Status404NotFound, "프린터를 찾을 수 없습니다.");
                }

                var contract = data.Contracts.FirstOrDefault(c => c.PrinterId == printer.Id && c.Status == "Active");
                if (contract == null)
                {
                    return Results.Ok(new { Success = true, HasContract = false, Message = "계약 정보가 없습니다." });
                }

                return Results.Ok(new { Success = true, HasContract = true, Message = (string?)null, Contract = contract });
            }
        }

        // ===== 사업장 / 부서 =====

        private static IResult Sites(PortalData data, int memberId)
        {
            lock (data.Sync)
            {
                return Results.Ok(data.Sites.Where(s => s.MemberId == memberId).Select(s => SiteInfo(s, false)).ToList());
            }
        }

        private static IResult Departments(PortalData data, int siteId)
        {
            lock (data.Sync)
            {
                return Results.Ok(data.Departments.Where(d => d.SiteId == siteId).Select(d => DepartmentInfo(d, false)).ToList());
            }
        }

        /// <summary>
        /// A site of the same member with the same name (ignoring case) is returned with
        /// IsExisting = true instead of a new one.
        /// </summary>
        private static IResult CreateSite(PortalData data, CreateSiteRequest request)
        {
            var name = request.Name?.Trim() ?? "";
            if (name.Length == 0)
            {
                return Fail(StatusCodes.Status400BadRequest, "사업장 이름이 필요합니다.");
            }

            lock (data.Sync)
            {
                if (data.FindMember(request.MemberId) == null)
                {
                    return Fail(StatusCodes.Status404NotFound, $"회원을 찾을 수 없습니다: {request.MemberId}");
                }

                var existing = data.Sites.FirstOrDefault(s =>
                    s.MemberId == request.MemberId && string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));
                if (existing != null)
                {
                    return Results.Ok(SiteInfo(existing, true));
                }

                var site = new SiteRecord
                {
                    Id = PortalData.NextId(data.Sites.Select(s => s.Id)),
                    MemberId = request.MemberId,
                    Name = name,
                    Address = request.Address?.Trim() ?? "",
                    SiteType = string.IsNullOrWhiteSpace(request.SiteType) ? "Company" : request.SiteType.Trim()
                };
                data.Sites.Add(site);
                return Results.Ok(SiteInfo(site, false));
            }
        }

        /// <summary>
        /// Same rule as sites: a department of that site with the same name is returned with
        /// IsExisting = true.
        /// </summary>
        private static IResult CreateDepartment(PortalData data, CreateDepartmentRequest request)
        {
            var name = request.Name?.Trim() ?? "";
            if (name.Length == 0)
            {
                return Fail(StatusCodes.Status400BadRequest, "부서 이름이 필요합니다.");
            }

            lock (data.Sync)
            {
                if (data.FindSite(request.SiteId) == null)
                {
                    return Fail(StatusCodes.Status404NotFound, $"사업장을 찾을 수 없습니다: {request.SiteId}");
                }

                return Results.Ok(DepartmentInfo(FindOrAddDepartment(data, request.SiteId, name, out bool isExisting), isExisting));
            }
        }

        private static DepartmentRecord FindOrAddDepartment(PortalData data, int siteId, string name, out bool isExisting)
        {
            var department = data.Departments.FirstOrDefault(d =>
                d.SiteId == siteId && string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase));
            isExisting = department != null;
            if (department == null)
            {
                department = new DepartmentRecord
                {
                    Id = PortalData.NextId(data.Departments.Select(d => d.Id)),
                    SiteId = siteId,
                    Name = name
                };
                data.Departments.Add(department);
            }
            return department;
        }

        private static object SiteInfo(SiteRecord site, bool isExisting)
        {
            return new { site.Id, site.Name, site.Address, site.SiteType, IsExisting = isExisting };
        }

        private static object DepartmentInfo(DepartmentRecord department, bool isExisting)
        {
            return new { department.Id, department.SiteId, department.Name, IsExisting = isExisting };
        }

        // ===== 프린터 등록 / 검색 / 이동 =====

        /// <summary>
        /// A request whose InstanceId names a live printer updates that printer; otherwise a new
        /// one is created, keeping the client's InstanceId or giving a new one. The site must be
        /// the member's; the department is given by id, or by name (found or created). Another
        /// active printer at the same IP in the same site is refused as a duplicate.
        /// </summary>
        private static IResult RegisterPrinter(PortalData data, RegisterPrinterRequest request)
        {
            lock (data.Sync)
            {
                var site = data.FindSite(request.SiteId);
                if (data.FindMember(request.MemberId) == null || site == null || site.MemberId != request.MemberId)
                {
                    return Fail(StatusCodes.Status400BadRequest, "회원 또는 사업장 정보가 올바르지 않습니다.");
                }

                DepartmentRecord? department = request.DepartmentId > 0 ? data.FindDepartment(request.DepartmentId) : null;
                if (department == null && !string.IsNullOrWhiteSpace(request.DepartmentName))
                {
                    department = FindOrAddDepartment(data, site.Id, request.DepartmentName.Trim(), out _);
                }
                if (department == null || department.SiteId != site.Id)
                {
                    return Fail(StatusCodes.Status400BadRequest, "부서 정보가 올바르지 않습니다.");
                }

                var printer = string.IsNullOrWhiteSpace(request.InstanceId)
                    ? null
                    : data.LivePrinters().FirstOrDefault(p =>
                        string.Equals(p.InstanceId, request.InstanceId, StringComparison.OrdinalIgnoreCase));

                var duplicate = data.LivePrinters().FirstOrDefault(p =>
                    p != printer && p.IsActive && p.SiteId == site.Id &&
                    !string.IsNullOrWhiteSpace(request.IpAddress) && p.IpAddress == request.IpAddress);
                if (duplicate != null)
                {
                    return Fail(StatusCodes.Status409Conflict, $"이미 등록된 IP 주소입니다: {request.IpAddress} ({duplicate.Name})");
                }

                bool isUpdate = printer != null;
                if (printer == null)
                {
                    printer = new PrinterRecord
                    {
                        Id = PortalData.NextId(data.Printers.Select(p => p.Id)),
                        InstanceId = string.IsNullOrWhiteSpace(request.InstanceId) ? Guid.NewGuid().ToString() : request.InstanceId,
                        CreatedAt = DateTime.Now,
                        DeployedAt = DateTime.Now
                    };
                    data.Printers.Add(printer);
                }

                printer.MemberId = request.MemberId;
                printer.SiteId = site.Id;
                printer.DepartmentId = department.Id;
                printer.Name = request.Name;
                printer.IpAddress = request.IpAddress;
                printer.Manufacturer = request.Manufacturer;
                printer.Model = request.Model;
                printer.SerialNumber = request.SerialNumber;
                printer.Location = request.Location;
                printer.ComputerName = request.ComputerName;
                printer.IsActive = true;

                return Results.Ok(new
                {
                    Success = true,
                    Message = isUpdate ? "프린터 정보가 변경되었습니다." : "프린터가 등록되었습니다.",
                    PrinterId = printer.Id,
                    printer.InstanceId,
                    Printer = new
                    {
                        ServerId = printer.Id,
                        printer.SiteId,
                        SiteName = site.Name,
                        printer.DepartmentId,
                        printer.Location
                    }
                });
            }
        }

        /// <summary>
        /// By IP or by serial number (ignoring case); the latest live printer that matches. No
        /// match gives 404. Internal IP addresses are not handed out.
        /// </summary>
        private static IResult SearchPrinter(PortalData data, string? ip, string? serial)
        {
            if (string.IsNullOrWhiteSpace(ip) && string.IsNullOrWhiteSpace(serial))
            {
                return Fail(StatusCodes.Status400BadRequest, "ip 또는 serial이 필요합니다.");
            }

            lock (data.Sync)
            {
                var printer = data.LivePrinters()
                    .Where(p => p.IsActive)
                    .Where(p => string.IsNullOrWhiteSpace(ip)
                        ? string.Equals(p.SerialNumber, serial, StringComparison.OrdinalIgnoreCase)
                        : p.IpAddress == ip)
                    .OrderByDescending(p => p.Id)
                    .FirstOrDefault();
                if (printer == null)
                {
                    return Fail(StatusCodes.Status404NotFound, "등록된 프린터가 없습니다.");
                }

                var site = data.FindSite(printer.SiteId);
                return Results.Ok(new
                {
                    IsRegisteredOnServer = true,
                    ServerId = printer.Id,
                    printer.InstanceId,
                    printer.Manufacturer,
                    printer.Model,
                    printer.SerialNumber,
                    IsSerialReliable = !string.IsNullOrWhiteSpace(printer.SerialNumber),
                    SiteInfo = new
                    {
                        SiteId = printer.SiteId,
                        SiteName = site?.Name ?? "",
                        printer.DepartmentId,
                        DepartmentName = data.FindDepartment(printer.DepartmentId)?.Name,
                        printer.Location,
                        PrinterName = printer.Name,
                        RegisteredBy = data.FindMember(printer.MemberId)?.Name,
                        RegisteredByMemberId = printer.MemberId,
                        RegisteredAt = printer.CreatedAt,
                        printer.DeployedAt,
                        IpAddress = (string?)null
                    }
                });
            }
        }

        /// <summary>
        /// Every live printer with that serial number, of any member.
        /// </summary>
        private static IResult SearchBySerial(PortalData data, string? serial)
        {
            if (string.IsNullOrWhiteSpace(serial))
            {
                return Fail(StatusCodes.Status400BadRequest, "serial이 필요합니다.");
            }

            lock (data.Sync)
            {
                var printers = data.LivePrinters()
                    .Where(p => string.Equals(p.SerialNumber, serial.Trim(), StringComparison.OrdinalIgnoreCase))
                    .Select(p => new
                    {
                        ServerId = p.Id,
                        p.InstanceId,
                        p.SerialNumber,
                        IsSerialReliable = true,
                        p.Name,
                        p.Manufacturer,
                        p.Model,
                        IpAddress = (string?)null,
                        Status = p.IsActive ? "Active" : "Inactive",
                        p.SiteId,
                        SiteName = data.FindSite(p.SiteId)?.Name,
                        p.DepartmentId,
                        DepartmentName = data.FindDepartment(p.DepartmentId)?.Name,
                        p.Location,
                        p.DeployedAt,
                        p.CreatedAt
                    })
                    .ToList();
                return Results.Ok(new { Success = true, Count = printers.Count, Printers = printers });
            }
        }

        /// <summary>
        /// Within the same site the record changes in place (IsUpdate, Printer). A move to another
        /// site of the member creates a new record with a new InstanceId (NewPrinter) and makes the
        /// old one inactive, so uploads for the old id are refused with "PrinterInactive".
        /// </summary>
        private static IResult RelocatePrinter(PortalData data, int id, RelocatePrinterRequest request)
        {
            lock (data.Sync)
            {
                var printer = data.LivePrinters().FirstOrDefault(p => p.Id == id && p.IsActive);
                if (printer == null)
                {
                    return Fail(StatusCodes.Status404NotFound, $"프린터를 찾을 수 없습니다: {id}");
                }

                var site = data.FindSite(request.NewSiteId);
                var department = data.FindDepartment(request.NewDepartmentId);
                if (site == null || site.MemberId != printer.MemberId ||
                    (request.NewDepartmentId.HasValue && (department == null || department.SiteId != site.Id)))
                {
                    return Fail(StatusCodes.Status400BadRequest, "이동할 사업장 또는 부서가 올바르지 않습니다.");
                }

                var target = printer;
                bool isUpdate = site.Id == printer.SiteId;
                if (!isUpdate)
                {
                    printer.IsActive = false;
                    target = new PrinterRecord
                    {
                        Id = PortalData.NextId(data.Printers.Select(p => p.Id)),
                        MemberId = printer.MemberId,
                        InstanceId = Guid.NewGuid().ToString(),
                        Manufacturer = printer.Manufacturer,
                        Model = printer.Model,
                        SerialNumber = printer.SerialNumber,
                        ComputerName = printer.ComputerName,
                        CreatedAt = DateTime.Now,
                        DeployedAt = DateTime.Now
                    };
                    data.Printers.Add(target);
                }

                target.SiteId = site.Id;
                target.DepartmentId = request.NewDepartmentId;
                target.Name = string.IsNullOrWhiteSpace(request.NewName) ? printer.Name : request.NewName.Trim();
                target.Location = request.NewLocation;
                target.IpAddress = string.IsNullOrWhiteSpace(request.NewIpAddress) ? printer.IpAddress : request.NewIpAddress;

                var moved = new
                {
                    target.Id,
                    target.InstanceId,
                    target.SiteId,
                    target.DepartmentId,
                    target.Location,
                    target.Name
                };
                return Results.Ok(new
                {
                    Success = true,
                    Message = isUpdate ? "프린터 위치가 변경되었습니다." : $"프린터가 '{site.Name}'(으)로 이동되었습니다.",
                    IsUpdate = isUpdate,
                    Printer = isUpdate ? moved : null,
                    NewPrinter = isUpdate ? null : moved
                });
            }
        }

        // ===== 카운터 업로드 =====

        /// <summary>
        /// Each row is checked on its own: an unknown or deleted printer id is refused with
        /// "Deleted", an inactive printer with "PrinterInactive", a printer whose member has no
        /// active subscription with "SubscriptionExpired". Each reason names the printer id and
        /// name. An accepted row is kept, as a new record or as the update of that printer's reading
        /// of the same day. The batch succeeds when it was empty or at least one row was accepted.
        /// </summary>
        private static IResult UploadBatch(PortalData data, List<UploadRow> rows)
        {
            int newRecords = 0;
            int updatedRecords = 0;
            var rejectionReasons = new List<string>();
            var rejectedPrinterIds = new List<int>();

            lock (data.Sync)
            {
                foreach (var row in rows)
                {
                    var printer = data.Printers.FirstOrDefault(p => p.Id == row.PrinterId);
                    var name = printer?.Name ?? row.PrinterName ?? "이름없음";
                    string? reason = null;

                    if (printer == null || printer.IsDeleted)
                    {
                        reason = $"Deleted: 프린터 {row.PrinterId} ({name}) - 삭제되었거나 등록되지 않은 프린터입니다.";
                    }
                    else if (!printer.IsActive)
                    {
                        reason = $"PrinterInactive: 프린터 {row.PrinterId} ({name}) - 비활성화된 프린터입니다 (다른 장소로 이전됨).";
                    }
                    else if (data.FindMember(printer.MemberId)?.IsSubscriptionActive != true)
                    {
                        reason = $"SubscriptionExpired: 프린터 {row.PrinterId} ({name}) - 회원 구독이 만료되었습니다 (미결제).";
                    }

                    if (reason != null)
                    {
                        rejectionReasons.Add(reason);
                        rejectedPrinterIds.Add(row.PrinterId);
                        continue;
                    }

                    var sameDay = data.Readings.FirstOrDefault(r =>
                        r.PrinterId == row.PrinterId && r.CollectedAt.Date == row.CollectedAt.Date);
                    if (sameDay == null)
                    {
                        data.Readings.Add(new ReadingRecord { PrinterId = row.PrinterId, CollectedAt = row.CollectedAt, Row = row });
                        newRecords++;
                    }
                    else
                    {
                        sameDay.CollectedAt = row.CollectedAt;
                        sameDay.Row = row;
                        updatedRecords++;
                    }
                }
            }

            int rejected = rejectionReasons.Count;
            return Results.Ok(new
            {
                Success = rows.Count == 0 || rejected < rows.Count,
                Message = $"{rows.Count}건 처리: 신규 {newRecords}, 업데이트 {updatedRecords}, 거부 {rejected}",
                TotalProcessed = rows.Count,
                NewRecords = newRecords,
                UpdatedRecords = updatedRecords,
                RejectedRecords = rejected,
                FailedRecords = 0,
                RejectionReasons = rejectionReasons,
                RejectedPrinterIds = rejectedPrinterIds
            });
        }
    }
}
