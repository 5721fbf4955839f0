namespace AstroMan {
}
