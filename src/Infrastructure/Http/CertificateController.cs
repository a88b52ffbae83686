/*
 * Serves two read-only endpoints over CertificateManager: the certificate status as JSON, and the
 * public certificate bytes as a file download named webkds.cer.
 */
using System;
using Microsoft.AspNetCore.Mvc;
using Brarovo.Front.Api.WebKDS.Infrastructure.Certificate;

namespace Brarovo.Front.Api.WebKDS.Infrastructure.Http
{
    /// <summary>The HTTPS certificate's status, and its public part for devices to install.</summary>
    [ApiController]
    [Route("/api/certificate")]
    public class CertificateController : ControllerBase
    {
        private readonly CertificateManager _certificateManager;

        public CertificateController(CertificateManager certificateManager)
        {
            _certificateManager = certificateManager ?? throw new ArgumentNullException(nameof(certificateManager));
        }

        [HttpGet("status")]
        public ActionResult<CertificateStatusInfo> GetStatus()
        {
            return Ok(_certificateManager.GetStatus());
        }

        [HttpGet("export")]
        public ActionResult Export()
        {
            var bytes = _certificateManager.ExportPublicCertificate();
            // Null bytes mean there is no certificate to give, so the answer is 404 rather than an
            // empty file.
            if (bytes == null)
            {
                return NotFound(new { error = "No certificate" });
            }

            return File(bytes, "application/x-x509-ca-cert", "webkds.cer");
        }
    }
}
