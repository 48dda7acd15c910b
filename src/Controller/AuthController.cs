/*
 * Provides anonymous JSON endpoints that sign a user in and out through ASP.NET Core Identity's
 * SignInManager, and records each successful sign-in and each sign-out in UserLogbook. PostAsync
 * reads login and password from the request body and calls PasswordSignInAsync. It writes the
 * logbook row only after that call succeeds. PostLogoutAsync writes its row first and then clears
 * the sign-in. Every failure returns the same MakeJsonResult.Fail payload.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using System.Text.Json.Nodes;
using QXLib.Extensions;
using CYTEVIO;

namespace CYTEVIO.Controller;

/// <summary>
/// [controller] becomes "Auth", so the routes are api/Auth and api/Auth/logout; AllowAnonymous lets
/// callers reach both without being signed in.
/// </summary>
[Route("api/[controller]")]
[ApiController]
[AllowAnonymous]
public class AuthController(
    SignInManager<IdentityUser> signInManager,
    ILogger<AuthController> logger) : ControllerBase
{
    [HttpGet]
    public JsonResult Get()
    {
        // Returns OK with an empty payload without looking at the caller or the sign-in state.
        return MakeJsonResult.OK("");
    }

    [HttpPost]
    public async Task<JsonResult> PostAsync([FromBody] JsonObject? parameter)
    {
        if (parameter == null)
        {
            return MakeJsonResult.Fail("?");
        }
        try
		{
			string? appID = QXJsonNode.ToString(parameter["appid"]);
			string? login = QXJsonNode.ToString(parameter["login"]);
			string? password = QXJsonNode.ToString(parameter["password"]);
            // A missing or empty login or password fails here without calling Identity, so it is
            // never counted as a failed attempt toward lockout.
            if (string.IsNullOrEmpty(login) || string.IsNullOrEmpty(password))
            {
                return MakeJsonResult.Fail("?");
            }
            // Non-persistent cookie; failed attempts count towards Identity's lockout.
            var result = await signInManager.PasswordSignInAsync(login, password, false, true);
            // Lockout, a disallowed sign-in and a two-factor requirement all leave Succeeded
            // false, so they return the same Fail as a wrong password.
            if (result.Succeeded)
            {
                logger.LogInformation("User logged in.");
                await UserLogbook.AddLogAsync(new LogData()
                {
                    DataID = "auth",
                    DataCode = login,
                    DataKey = -1,
                    WorkType = "login",
                    Remark = "User logged in.",
                    UserID = login,
                    UserName = login
                });
                return MakeJsonResult.OK("");
            }
            else
            {
                return MakeJsonResult.Fail("?");
            }
        }
        catch (Exception)
        {
            return MakeJsonResult.Fail("?");
        }
    }


	[HttpPost("logout")]
	public async Task<JsonResult> PostLogoutAsync([FromBody] JsonObject? parameter)
	{
		if (parameter == null)
		{
			return MakeJsonResult.Fail("?");
		}
		try
		{
			string? appID = QXJsonNode.ToString(parameter["appid"]);
			string? login = QXJsonNode.ToString(parameter["login"]);
          	// This row is written before SignOutAsync, from the principal of the incoming request;
          	// because the route allows anonymous calls, Name can be null, and the row is then
          	// stored with null user fields.
          	await UserLogbook.AddLogAsync(new LogData()
                {
                    DataID = "auth",
                    DataCode = User.Identity!.Name,
                    DataKey = -1,
                    WorkType = "logout",
                    Remark = "User logged out.",
                    UserID = User.Identity!.Name,
                    UserName = User.Identity!.Name
                });
			await signInManager.SignOutAsync();
			logger.LogInformation("User logged out.");			
		}
		catch (Exception)
		{
			// Any exception, including one from the logbook write, skips SignOutAsync and returns
			// Fail.
			return MakeJsonResult.Fail("?");
		}
		return MakeJsonResult.OK("");
	}
}
