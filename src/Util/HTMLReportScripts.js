<script>
// Shows or hides the long section that follows the button.
function toggleSectionButton(button) {
    var content = button.nextElementSibling;
    var hidden = content.style.display === "none";
    content.style.display = hidden ? "block" : "none";
    button.innerHTML = hidden ? "hide section" : "show section";
}

// Shows or hides the sub-section links that follow the button.
function toggleSubsectionLinksButton(button) {
    var content = button.nextElementSibling;
    var hidden = content.style.display !== "block";
    content.style.display = hidden ? "block" : "none";
    button.innerHTML = hidden ? "hide sub-section links" : "show sub-section links";
}
</script>
