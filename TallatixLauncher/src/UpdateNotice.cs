using System;
using System.Text.RegularExpressions;

internal static class UpdateNotice
{
    internal static readonly string[] Statuses = new string[] {
        "disabled", "started", "checking", "current", "available",
        "downloading", "ready", "installing", "busy", "blocked", "failed"
    };

    internal static bool IsAllowed(string status) {
        return Array.IndexOf(Statuses, status) >= 0;
    }

    internal static string Reason(string status) {
        return (status == "failed") ? "update_operation_unconfirmed" : null;
    }

    internal static string ReasonText(string reason) {
        switch (reason) {
        case "update_end_current_task_normally_first":
            return "请等当前任务结束后再安装更新。";
        case "update_task_running":
            return "当前有 AI 任务正在执行，任务结束后将自动安装更新。";
        case "update_shell_shutdown_timeout":
            return "等待界面退出超时，本次未安装更新，请稍后重试。";
        case "update_stop_task_failed":
            return "无法停止当前任务，请先手动停止后再检查更新。";
        case "update_stop_task_timeout":
            return "当前任务未能在等待时间内结束，请先手动停止后再检查更新。";
        case "update_operation_unconfirmed":
        case "update_operation_unconfirmed_preserve_no_retry":
            return "暂时无法确认更新结果。";
        case "update_cancelled":
            return "已取消更新。";
        case "update_channel_disabled":
            return "此版本未启用在线更新，请向运营方获取新版安装包。";
        case "update_close_original_client_normally_first":
            return "请先从系统托盘菜单退出启程，再重试。";
        case "update_interactive_user_required":
            return "请在当前 Windows 用户的桌面会话中检查更新。";
        case "update_client_shutdown_refused":
            return "启程未能按正常流程退出，更新已取消。";
        case "update_client_reopen_failed":
            return "更新后启程未能启动，请从系统托盘菜单选择“修复上次更新”。";
        case "update_client_identity_unavailable":
            return "无法确认客户端所属的 Windows 用户、会话和安装位置。";
        case "update_cancel_channel_unavailable":
            return "取消更新的通道暂不可用。";
        case "update_http_status_failure":
            return "更新服务器返回 HTTP 错误，请稍后重试。";
        case "update_network_unavailable":
            return "网络中断；下次检查会继续，已下载部分会尝试续传。";
        case "update_original_status_unavailable":
            return "无法确认设备当前状态，请稍后重试。";
        case "update_http_or_length_refused":
            return "更新服务器返回的状态或长度不正确，请稍后重试。";
        case "update_local_validation_failed":
            return "更新配置或更新文件未通过本地校验。";
        case "update_local_file_operation_failed":
            return "无法读取或保存更新文件，请检查安装目录和更新缓存。";
        case "update_access_denied":
            return "Windows 拒绝访问更新文件，请关闭正在占用该文件的程序后重试。";
        case "update_original_session_unavailable_no_login":
            return "请先登录启程账号，再检查更新。";
        case "update_original_session_invalid":
        case "update_current_profile_changed":
        case "update_identity_migration_refused":
        case "update_native_profile_hash_invalid":
            return "当前账号或登录配置与更新包不匹配，更新已停止。";
        case "update_current_product_invalid":
        case "update_original_product_policy_required":
            return "当前安装版本与更新发布配置不匹配。";
        case "update_policy_invalid":
        case "update_embedded_policy_changed":
        case "update_stage_policy_changed":
        case "update_release_host_and_signing_not_configured":
            return "更新配置未通过校验。";
        case "update_manifest_signature_invalid":
        case "update_manifest_wrong_key":
        case "update_signature_size_invalid":
        case "update_rsa_key_size_invalid":
        case "update_envelope_schema_invalid":
            return "版本清单签名校验失败。";
        case "update_manifest_expired":
            return "版本更新清单已过期，请稍后重试或从官网获取最新版安装包。";
        case "update_manifest_contract_invalid":
        case "update_manifest_fields_invalid":
        case "update_manifest_issued_date_invalid":
        case "update_manifest_release_identity_invalid":
        case "update_manifest_product_code_invalid":
        case "update_version_invalid":
        case "update_msi_version_invalid":
            return "更新信息未通过版本校验。";
        case "update_package_hash_mismatch":
        case "update_package_hash_or_size_mismatch":
        case "update_package_size_mismatch":
        case "update_manifest_package_pin_invalid":
        case "update_range_response_invalid":
        case "update_staged_package_changed":
        case "update_installed_payload_mismatch":
        case "update_repair_actual_installed_payload_mismatch":
        case "update_payload_allowlist_required":
        case "update_payload_name_or_hash_invalid":
        case "update_required_payload_missing":
            return "安装包完整性校验失败，更新已停止。";
        case "update_tls_override_refused":
        case "update_original_tls_required":
            return "安全连接校验未通过。";
        case "update_origin_or_path_refused":
        case "update_public_release_origin_required":
            return "更新地址未通过安全校验。";
        case "update_exact_original_logon_task_required":
        case "update_original_logon_authority_required":
        case "update_original_logon_helper_changed":
        case "update_original_task_arguments_missing":
        case "update_original_task_changed_during_install":
        case "update_task_change_beyond_manifest_pin":
        case "update_original_shortcut_changed":
        case "update_repair_original_task_action_changed":
        case "update_repair_snapshot_task_xml_invalid":
        case "update_logon_backup_mismatch":
        case "update_logon_claim_added":
        case "update_logon_claim_changed":
            return "启程启动项与原登记内容不一致，更新已停止。";
        case "update_exact_staged_plan_required":
            return "下载方案与原校验记录不一致，更新已停止。";
        case "update_normal_client_exit_evidence_required":
        case "update_target_launcher_not_unique":
            return "无法确认启程已正常退出，更新已取消。";
        case "update_repair_original_task_still_running":
            return "启程启动项仍在运行，请先正常退出启程，再修复。";
        case "update_msi_failed_reconcile_original_files_no_retry":
        case "update_repair_msi_not_successful_preserve_no_retry":
        case "update_repair_msi_outcome_unknown_preserve_no_retry":
            return "Windows 未能确认更新安装结果。请从系统托盘菜单选择“修复上次更新”。";
        case "update_same_version_refused":
        case "update_downgrade_refused":
            return "此更新版本不高于当前版本，已停止安装。";
        case "update_prior_install_requires_reconciliation_no_retry":
        case "update_repair_multiple_prior_intents_require_operator_reconciliation":
        case "update_repair_prior_intent_proof_missing":
            return "上次更新仍需核对，暂不能继续安装。请从系统托盘菜单选择“修复上次更新”。";
        case "update_repair_original_identity_missing":
        case "update_repair_original_identity_changed":
        case "update_original_enrollment_changed":
        case "update_original_binding_changed_before_snapshot":
        case "update_repair_original_binding_authority_changed":
        case "update_repair_original_claim_changed":
        case "update_repair_original_claim_set_changed":
        case "update_repair_original_helper_changed":
        case "update_repair_original_manifest_backup_changed":
        case "update_repair_original_manifest_bytes_changed":
        case "update_repair_original_shortcut_changed":
        case "update_repair_binding_snapshot_changed":
        case "update_repair_binding_conflict_preserve_no_rollback":
        case "update_repair_binding_readback_unconfirmed":
        case "update_repair_original_binding_snapshot_required":
        case "update_repair_same_cached_package_required":
        case "update_repair_same_signed_plan_required":
        case "update_repair_target_not_fully_installed_no_retry":
            return "上次更新的账号、文件或启动绑定与原记录不一致，已停止修复。";
        case "update_authenticode_publisher_required":
        case "update_trusted_timestamped_publisher_required":
        case "update_unexpected_authenticode_publisher":
            return "安装包未通过发布者签名校验。";
        case "update_client_restarted_after_exit":
            return "启程退出后又重新启动，更新暂不能继续。";
        case "update_package_missing":
            return "未找到更新安装包，请重新检查更新。";
        case "update_json_too_large":
        case "update_status_too_large":
        case "update_envelope_too_large":
            return "更新服务返回的数据超过允许大小，更新已停止。";
        case "update_download_size_limit_exceeded":
            return "下载文件超过允许大小，更新已停止。";
        case "update_partial_size_changed":
        case "update_partial_size_invalid":
        case "update_resume_offset_invalid":
            return "已下载文件的长度不正确，请重新检查更新。";
        case "update_msi_identity_mismatch":
        case "update_msi_property_missing":
            return "安装包的产品信息与更新发布信息不一致。";
        case "update_installed_version_mismatch":
            return "安装后的启程版本与更新发布信息不一致。";
        case "update_required":
            return "当前客户端需要更新后才能继续使用。";
        case "update_disabled_policy_must_be_empty":
        case "update_private_key_in_policy_refused":
        case "update_public_key_required":
        case "update_release_key_ids_invalid":
        case "update_release_key_invalid":
        case "update_two_release_keys_required":
            return "更新发布配置未通过校验。";
        case "update_path_invalid":
        case "update_reparse_refused":
        case "update_entrypoint_changed":
            return "更新文件位置未通过安全校验。";
        default:
            return null;
        }
    }

    internal static bool IsVersion(string value) {
        return !string.IsNullOrWhiteSpace(value) &&
               Regex.IsMatch(value, @"^\d{1,3}\.\d{1,3}\.\d{1,5}$");
    }

    private static string CurrentLabel(string installedVersion) {
        return "当前 " + (IsVersion(installedVersion)
            ? installedVersion : "版本未知");
    }

    private static string VersionPrefix(
        string installedVersion, string offeredVersion)
    {
        string label = CurrentLabel(installedVersion);
        if (IsVersion(offeredVersion) &&
            !String.Equals(installedVersion, offeredVersion, StringComparison.Ordinal))
            label += "，可更新到 " + offeredVersion;
        return label;
    }

    internal static string VersionText(
        string installedVersion, string offeredVersion = null)
    {
        return VersionPrefix(installedVersion, offeredVersion);
    }

    internal static string FailureText(
        string reason, string installedVersion = null,
        string offeredVersion = null)
    {
        string prefix = VersionPrefix(installedVersion, offeredVersion);
        string reasonText = ReasonText(reason) ?? "更新结果暂未确认。";
        if (reason == "update_cancelled")
            return prefix + "；更新已取消，当前版本仍在使用。";
        if (reason == "update_operation_unconfirmed" ||
            reason == "update_operation_unconfirmed_preserve_no_retry")
            return prefix + "；无法确认更新是否完成，请核对当前版本和诊断日志。";
        if (reason == "update_client_reopen_failed")
            return prefix + "；" + reasonText;
        if (reason == "update_msi_failed_reconcile_original_files_no_retry" ||
            reason == "update_repair_msi_not_successful_preserve_no_retry" ||
            reason == "update_repair_msi_outcome_unknown_preserve_no_retry")
            return prefix + "；" + reasonText + "请先核对当前安装版本。";
        return prefix + "；" + reasonText + "更新未安装。";
    }

    internal static string Text(
        string status, string installedVersion = null,
        string offeredVersion = null, string reason = null)
    {
        string prefix = VersionPrefix(installedVersion, offeredVersion);
        switch (status) {
        case "started":
        case "checking":
            return prefix + "，正在检查更新。";
        case "disabled":
            return prefix + "，未启用在线更新。";
        case "current":
            return CurrentLabel(installedVersion) + "，已是最新版本。";
        case "available":
            if (!String.IsNullOrEmpty(reason))
                return prefix + "；" + (ReasonText(reason) ?? "更新暂不能继续。") +
                    "更新未安装。";
            return prefix + "，" + (IsVersion(offeredVersion)
                ? "发现可更新版本，正在准备下载，尚未安装。"
                : "正在准备下载更新，尚未安装。");
        case "downloading":
            return prefix + "，正在下载更新包，尚未安装；如果中断，下次检查会继续并尝试续传已下载部分。";
        case "ready":
            if (reason == "update_end_current_task_normally_first" ||
                reason == "update_task_running")
                return IsVersion(offeredVersion)
                    ? "新版本 " + offeredVersion + " 已下载并校验完成，当前任务结束后将自动安装。"
                    : prefix + "，更新包已下载并通过校验，当前任务结束后将自动安装。";
            return prefix + "，更新包已下载并通过校验，可安装，尚未安装。";
        case "installing":
            return IsVersion(offeredVersion)
                ? "正在自动更新启程至 " + offeredVersion + "，完成后将自动重新打开…"
                : "正在安装新版本，完成后将自动重新打开…";
        case "busy":
            return prefix + "，已有更新检查正在进行。";
        case "blocked":
            return prefix + "，无法在当前 Windows 用户的桌面会话中检查更新。";
        case "failed":
            return FailureText(
                reason, installedVersion, offeredVersion);
        default:
            return prefix + "，更新检查未能启动。";
        }
    }

    internal static string Tooltip(
        string status, string installedVersion,
        string offeredVersion, string reason)
    {
        string prefix = VersionPrefix(installedVersion, offeredVersion);
        string state;
        switch (status) {
        case "started": case "checking": state = "检查中"; break;
        case "disabled": state = "未启用在线更新"; break;
        case "current": state = "已是最新"; break;
        case "available": state = "准备下载，尚未安装"; break;
        case "downloading": state = "下载中，尚未安装"; break;
        case "ready":
            state = reason == "update_end_current_task_normally_first" ||
                reason == "update_task_running"
                ? "任务结束后自动安装" : "已校验，尚未安装";
            break;
        case "installing": state = "正在安装更新"; break;
        case "busy": state = "已有检查进行中"; break;
        case "blocked": state = "无法检查更新"; break;
        case "failed": state = TooltipFailure(reason); break;
        default: state = "检查未启动"; break;
        }
        string text = prefix + "：" + state;
        return text.Length > 63 ? text.Substring(0, 60) + "…" : text;
    }

    private static string TooltipFailure(string reason)
    {
        switch (reason) {
        case "update_network_unavailable": return "网络中断，未安装";
        case "update_original_status_unavailable":
        case "update_http_or_length_refused": return "服务器响应异常，未安装";
        case "update_http_status_failure": return "服务器返回错误，未安装";
        case "update_manifest_signature_invalid":
        case "update_manifest_wrong_key":
        case "update_signature_size_invalid":
        case "update_rsa_key_size_invalid":
        case "update_envelope_schema_invalid": return "签名校验失败，未安装";
        case "update_manifest_expired": return "清单已过期，未安装";
        case "update_package_hash_mismatch":
        case "update_package_hash_or_size_mismatch":
        case "update_package_size_mismatch":
        case "update_range_response_invalid": return "安装包校验失败，未安装";
        case "update_cancelled": return "已取消";
        case "update_client_reopen_failed": return "更新后未能启动";
        case "update_operation_unconfirmed":
        case "update_operation_unconfirmed_preserve_no_retry": return "结果未确认";
        default: return "更新未完成";
        }
    }
}
